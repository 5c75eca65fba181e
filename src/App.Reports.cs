/*
 * Report and service screens. Reports lists entries that are not cancelled within a range set by
 * two date pickers, and refills the grid whenever either picker changes. Services lists service
 * cards with the party name resolved from data.Parties. ServiceEditor creates or edits a card in a
 * modal form, writes it inside Commit and then opens Service.
 */
using System;
using System.Linq;
using System.Windows.Forms;
partial class App{
/// <summary>
/// The range starts one month before today and ends today.
/// </summary>
void Reports(){Shell("Genel Satış Raporu","",new[]{new[]{"Genel","Yenile","",""},new[]{"Genel","Excel","",""}});var start=new TurkishDateTimePicker{Value=Today.AddMonths(-1)};var end=new TurkishDateTimePicker{Value=Today};command.Controls.Add(L("Başlangıç",9F,true));command.Controls.Add(start);command.Controls.Add(L("Bitiş",9F,true));command.Controls.Add(end);
            var g=Grid(new[]{"Tarih","Tür","Miktar","Tutar","Not"});
            // The end bound is midnight after the end date, so the whole end day counts. For
            // example, start 01.03 and end 05.03 take entries from 01.03 00:00 up to just before
            // 06.03 00:00.
            Action fill=()=>{g.Rows.Clear();foreach(var e in data.Entries.Where(x=>!x.Cancelled&&x.Date>=start.Value.Date&&x.Date<end.Value.Date.AddDays(1)).OrderBy(x=>x.Date))g.Rows.Add(e.Date.ToString("dd.MM.yyyy"),e.Type,e.Qty,e.Amount.ToString("N2"),e.Note);};
            start.ValueChanged+=(_,__)=>fill();end.ValueChanged+=(_,__)=>fill();fill();
            Btn("Excel",()=>ExportGrid(g,"Rapor"));}
void Services() {
            Shell("Servis İşlemleri","Devasa. birleşim · TN / SR / BR",new[]{new[]{"Yeni","Servis","","","New"},new[]{"Takip","Servis İşlemi","","Seçili",""},new[]{"Takip","Geçmiş","","Seçili",""},new[]{"Genel","Servis Raporu","",""},new[]{"Genel","Servis İşlemi Raporu","",""},new[]{"Genel","Excel","",""}});
            // Rows are built once, when the screen opens. An unknown party id yields a null name,
            // which is passed to Shown.
            var rows=data.Services.Select(s=>new object[]{s.Id,s.Date.ToString("dd.MM.yyyy"),Shown(data.Parties.FirstOrDefault(x=>x.Id==s.Party)?.Name),s.Device,s.Fault,s.Status}).ToArray();
            var g=Grid(new[]{"ID","Tarih","Müşteri","Cihaz","Arıza","Durum"},rows);
            Btn("Excel",()=>ExportGrid(g,"Tablo")); Btn("Yeni",()=>ServiceEditor(null));
            Btn("Düzenle",()=>{if(g.CurrentRow!=null)ServiceEditor(data.Services.First(x=>x.Id==(string)g.CurrentRow.Cells[0].Value));});
}
void ServiceEditor(ServiceCard card) {
            var d=new Form{Text=card==null?"Yeni servis kartı":"Servis kartı düzenle",Width=540,Height=640};var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown};
            // Party choices read "Id · name". An existing card preselects its party's entry, or
            // null when that party no longer exists.
            var p=Field(panel,"Müşteri",data.Parties.Select(x=>x.Id+" · "+Shown(x.Name)).ToArray(),card==null?null:data.Parties.Where(x=>x.Id==card.Party).Select(x=>x.Id+" · "+Shown(x.Name)).FirstOrDefault());var device=Field(panel,"Cihaz / ürün / makine",card==null?"":card.Device);var serial=Field(panel,"Seri / plaka / servis etiketi",card==null?"":card.Serial);var fault=Field(panel,"Arıza",card==null?"":card.Fault);var status=Field(panel,"Durum",new[]{"Teslim Alındı","Gönderildi","İşlemde","Beklemede","Teslim Edilmeye Hazır"},card==null?"Teslim Alındı":card.Status);var note=Field(panel,"Not",card==null?"":card.Note);
            // Party, device and fault are required.
            panel.Controls.Add(Btn("Kaydet",()=>{if(Key(p)==""||string.IsNullOrWhiteSpace(device.Text)||string.IsNullOrWhiteSpace(fault.Text))MessageBox.Show("Müşteri, cihaz ve arıza gerekli.");
              else if(Commit(()=>{var c=card==null?new ServiceCard{Id="SRV-"+Guid.NewGuid().ToString("N").Substring(0,8),Date=DateTime.Now}:data.Services.First(x=>x.Id==card.Id);c.Party=Key(p);c.Device=device.Text.Trim();c.Serial=serial.Text.Trim();c.Fault=fault.Text.Trim();c.Note=note.Text;if(data.ServiceCases.Any(x=>x.Card==c.Id)&&c.Status!=status.Text)throw new ArgumentException("Durum değişikliği için servis işlem ekranını kullanın.");c.Status=status.Text;if(card==null)data.Services.Add(c);})){d.Close();Service();}},true));d.Controls.Add(panel);d.ShowDialog();
}
}
