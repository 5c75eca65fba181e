/*
 * Settings dialogs and navigation drawing. BusinessName saves a trimmed, non-blank name through
 * Commit and copies it into the business field. Navigation owner-draws the tree's nodes, giving
 * the selected one a full-width highlight and a left marker, and adds one flat button per name
 * that calls Navigate. Security runs a two-step authenticator setup through remote.Require.
 * "mfa-begin" with the password returns a setup secret, shown read-only. "mfa-enable" with the
 * entered code returns recovery codes, shown once, after which remote is cleared and SecureLogin
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
partial class App{
void BusinessName(){var d=new Form{Text="İşletme adı",Width=420,Height=240};
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown};
            var name=Field(panel,"İşletme adı",data.Business);
            // A blank name returns silently, without saving or showing a message.
            panel.Controls.Add(Btn("Kaydet",()=>{if(string.IsNullOrWhiteSpace(name.Text))return;if(Commit(()=>data.Business=name.Text.Trim())){business=data.Business;MessageBox.Show("İşletme adı kaydedildi.");}},true));
            d.Controls.Add(panel);d.ShowDialog();
}
void Navigation(Control host,TreeView oldTree,IEnumerable<string> names){var tips=new ToolTip();
            // Disposing the form also disposes navAnimation and the tooltip created here.
            Disposed+=(_,__)=>{navAnimation.Dispose();tips.Dispose();};
            oldTree.DrawMode=TreeViewDrawMode.OwnerDrawText;
            // The bounds stretch from the node's X to the client width, so the highlight fills the
            // row and not just the text. Math.Max keeps the width non-negative.
            oldTree.DrawNode+=(_,e)=>{bool selected=(e.State&TreeNodeStates.Selected)!=0;var bounds=new Rectangle(e.Bounds.X,e.Bounds.Y,Math.Max(0,oldTree.ClientSize.Width-e.Bounds.X),e.Bounds.Height);
              using(var back=new SolidBrush(selected?Color.FromArgb(217,226,249):oldTree.BackColor))e.Graphics.FillRectangle(back,bounds);
              // The selected node gets a 3-pixel strip at the tree's left edge.
              if(selected)using(var mark=new SolidBrush(teal))e.Graphics.FillRectangle(mark,0,e.Bounds.Y,3,e.Bounds.Height);
              TextRenderer.DrawText(e.Graphics,e.Node.Text,e.Node.NodeFont??oldTree.Font,new Point(e.Bounds.X+4,e.Bounds.Y+5),selected?teal:ink);};
            // Each button's click handler captures its own name from that loop iteration.
            foreach(var name in names){var link=new Button{Text=name,AutoSize=true,FlatStyle=FlatStyle.Flat};tips.SetToolTip(link,name);link.Click+=(_,__)=>Navigate(name);host.Controls.Add(link);}
}
void Security(){using(var page=Editor("Hesap güvenliği")){var panel=Flow(page,true);var password=Field(panel,"Parola","");password.UseSystemPasswordChar=true;
            // Any failure in mfa-begin or in building the dialog is shown through
            // ShowOperationProblem, and the password page stays open.
            panel.Controls.Add(Btn("Doğrulama uygulamasını kur",()=>{try{var start=remote.Require(new ApiRequest{Op="mfa-begin",Password=password.Text});
                using(var d=Editor("Doğrulama uygulaması kurulumu")){var flow=Flow(d,true);flow.Controls.Add(L("",12));var secret=Field(flow,"Kurulum anahtarı",start.MfaSetupSecret);secret.ReadOnly=true;var code=Field(flow,"Uygulamanın ürettiği 6 haneli kod","");
                  // The code is trimmed before it is sent, and the box is cleared once
                  // "mfa-enable" succeeds.
                  flow.Controls.Add(Btn("Kodu doğrula ve etkinleştir",()=>{try{var done=remote.Require(new ApiRequest{Op="mfa-enable",MfaCode=code.Text.Trim()});code.Clear();
                      using(var recovery=Editor("Tek kullanımlık kurtarma kodları")){var list=Flow(recovery,true);list.Controls.Add(L("",11));list.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,Width=560,Height=240,Text=string.Join(Environment.NewLine,done.RecoveryCodes)});list.Controls.Add(Btn("Kaydettim / kapat",()=>recovery.Close(),true));recovery.ShowDialog(d);}
                      // This step runs only after the recovery dialog closes. If mfa-enable fails,
                      // the setup dialog stays open so another code can be tried.
                      d.Close();remote=null;SecureLogin();}
                    catch(Exception ex){ShowOperationProblem(ex.Message,"Doğrulama için yardım",false);}},true));
                  d.ShowDialog(this);}}
              catch(Exception ex){ShowOperationProblem(ex.Message,"Doğrulama için yardım",false);}},true));
            page.ShowDialog(this);}
}
}
