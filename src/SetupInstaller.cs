using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

internal static class SetupInstaller {
 [STAThread]
 private static void Main() {
  // With --update-existing, no window opens. The embedded update runs and its return value becomes
  // the process exit code.
  if (Array.IndexOf(Environment.GetCommandLineArgs(),"--update-existing")>=0) Environment.Exit(InstalledUpdateHost.RunEmbedded(Assembly.GetExecutingAssembly(),false)); else { System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); System.Windows.Forms.Application.Run(new SetupForm()); }
 }
 private sealed class SetupForm : System.Windows.Forms.Form {
  private readonly System.Windows.Forms.TextBox folder=new System.Windows.Forms.TextBox();
  private readonly System.Windows.Forms.RadioButton main=new System.Windows.Forms.RadioButton();
  private readonly System.Windows.Forms.RadioButton client=new System.Windows.Forms.RadioButton();
  private readonly System.Windows.Forms.Button install=new System.Windows.Forms.Button();
  private readonly System.Windows.Forms.Label status=new System.Windows.Forms.Label();
  public SetupForm(){Text="SysaNix 0.42.0 Kurulum";Icon=System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);Width=620;Height=515;StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;MaximizeBox=false;Font=new System.Drawing.Font("Segoe UI",10);
   var title=new System.Windows.Forms.Label{Left=28,Top=22,Width=540,Height=35,Text="RALVOTO",Font=new System.Drawing.Font("Segoe UI",20)}; Controls.Add(title);
   Controls.Add(new System.Windows.Forms.Label{Left=30,Top=74,Width=550,Height=42,Text="Kurulu program varsa aynı klasörde güncellenir. Veriler, lisans ve bağlantı ayarları korunur."});
   folder.Left=30;folder.Top=124;folder.Width=440;folder.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"SysaNix","0.42.0");Controls.Add(folder);
   var browse=new System.Windows.Forms.Button{Left=480,Top=121,Width=95,Height=32,Text="Gözat…"};browse.Click+=(s,e)=>{using(var d=new System.Windows.Forms.FolderBrowserDialog{Description="SysaNix için kurulum klasörünü seçin",SelectedPath=Directory.Exists(folder.Text)?folder.Text:Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),ShowNewFolderButton=true})if(d.ShowDialog(this)==System.Windows.Forms.DialogResult.OK)folder.Text=d.SelectedPath;};Controls.Add(browse);
   Controls.Add(new System.Windows.Forms.Label{Left=30,Top=178,Width=540,Height=28,Text="Bu bilgisayar nasıl kullanılacak?"});
   main.Left=34;main.Top=211;main.Width=540;main.Height=28;main.Text="Ana bilgisayar — işletme verisini tutar ve Windows hizmetini başlatır";main.Checked=true;Controls.Add(main);
   client.Left=34;client.Top=244;client.Width=540;client.Height=28;client.Text="İstemci bilgisayar — ana bilgisayara bağlanıp işlem yapar";Controls.Add(client);
   // An existing install replaces the default folder. The main option is preselected only when a
   // service folder is found.
   var installedFolder=InstalledUpdateHost.Find(false); if(installedFolder!=null){folder.Text=installedFolder;main.Checked=InstalledUpdateHost.ServiceFolder()!=null;client.Checked=!main.Checked;}
   status.Left=30;status.Top=282;status.Width=540;status.Height=42;Controls.Add(status);
   var contact=new System.Windows.Forms.LinkLabel{Left=30,Top=324,Width=545,Height=48,Text="VALVITOR İLETİŞİM  ·  Telefon, tablet ve bilgisayar teknik servis ve yazılım desteği\n0500 000 00 00",Font=new System.Drawing.Font("Segoe UI",10,System.Drawing.FontStyle.Bold),ForeColor=System.Drawing.Color.FromArgb(55,79,145),LinkColor=System.Drawing.Color.FromArgb(55,79,145)};contact.LinkClicked+=(s,e)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("tel:05000000000"){UseShellExecute=true});Controls.Add(contact);
   Controls.Add(new System.Windows.Forms.Label{Left=30,Top=373,Width=545,Height=44,Text="SysaNix üzerindeki tüm haklar Valvitor İletişim ve Valvitor Syvodor'a aittir. İzin alınmadan kopyalanamaz, düzenlenemez veya internette yayımlanamaz.",Font=new System.Drawing.Font("Segoe UI",8.5f),ForeColor=System.Drawing.Color.FromArgb(70,70,70)});
   install.Left=30;install.Top=432;install.Width=160;install.Height=38;install.Text="Kurulumu başlat";install.Click+=Install;Controls.Add(install);
   Controls.Add(new System.Windows.Forms.Label{Left=206,Top=435,Width=365,Height=34,Text="Ayrıntılı kullanım kılavuzu kurulur; masaüstünde kısayolu oluşur."});}
  private void Install(object sender,EventArgs e){install.Enabled=false;Cursor=System.Windows.Forms.Cursors.WaitCursor;InstallUpdate engine=null;bool changed=false,stopped=false,existing=false,service=false,completed=false,serviceChanged=false;string oldData=null,working=null,zip=null;
   try{
    // The service folder is the same as the chosen target, compared without case and without a
    // trailing backslash, so "C:\SysaNix\" matches "c:\sysanix". Despite its name, serviceChanged
    // is true only when the chosen folder is the service's own folder.
    string newTarget=Path.GetFullPath(folder.Text.Trim());InstalledUpdateHost.RequireClosed(newTarget);existing=InstallUpdate.Recognized(newTarget,false);string installedService=InstalledUpdateHost.ServiceFolder();service=installedService!=null;serviceChanged=service&&string.Equals(Path.GetFullPath(installedService).TrimEnd('\\'),newTarget.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);
    // These checks run before anything is extracted or stopped. An existing service can only be
    // updated in its own folder, and only as the main computer.
    if(service&&main.Checked&&!serviceChanged)throw new InvalidOperationException("Ana bilgisayar hizmeti başka klasörde kurulu: "+installedService+". Güncellemek için bu klasörü seçin.");if(serviceChanged&&!main.Checked)throw new InvalidOperationException("Seçilen klasör ana bilgisayar hizmetine ait. Ana bilgisayar seçeneğini işaretleyin.");
    // A new GUID gives every run its own staging folder and zip, so parallel or leftover runs
    // never collide.
    working=Path.Combine(Path.GetTempPath(),"SysaNixStage-"+Guid.NewGuid().ToString("N"));zip=working+".zip";using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("CustomerPackage.zip")){if(resource==null)throw new InvalidDataException("Kurulum dosyaları bulunamadı.");using(var output=File.Create(zip))resource.CopyTo(output);}
    // Both executables must be present in the extracted package before the target is touched. A
    // missing file stops the setup with nothing yet changed.
    InstallUpdate.Extract(zip,working,false);if(!File.Exists(Path.Combine(working,"SysaNix-0.23.exe"))||!File.Exists(Path.Combine(working,"SysaNix-Sunucu.exe")))throw new InvalidDataException("Program dosyası eksik.");engine=new InstallUpdate(newTarget,false);
    // When updating the service, its current data folder is used. Otherwise a fixed folder under
    // CommonApplicationData is used, and the main computer later receives it as --server-root.
    oldData=serviceChanged ? InstalledUpdateHost.ServiceData() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SysaNix","Server012");
    // The service is stopped before the data is saved, so its files are not in use. Setting
    // changed records that the service may now be stopped, so the failure path knows to restart
    // it.
    if(serviceChanged){stopped=InstalledUpdateHost.Stop();changed=true;engine.SaveData(oldData);}
    engine.Apply(working,null);
    // The service is restarted only if Stop reported that it had been running. A fresh main
    // install runs the service script instead. A non-zero exit code throws before Complete, so the
    // catch block still sees the update as unfinished.
    if(serviceChanged&&stopped){InstalledUpdateHost.Start();changed=false;}else if(main.Checked&&!service){string installer=Path.Combine(newTarget,"install-service.ps1");var p=new System.Diagnostics.ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File "+Q(installer)+" -InstallRoot "+Q(newTarget)+" -AllowPrivateLAN"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden};using(var process=System.Diagnostics.Process.Start(p)){process.WaitForExit();if(process.ExitCode!=0)throw new InvalidOperationException("Ana bilgisayar hizmeti kurulamadı. Program dosyaları korunuyor; hizmet kurulumunu kontrol edin.");}}
    // Complete comes before the shortcuts. A shortcut failure only shows a message and never
    // triggers a rollback of installed files.
    engine.Complete();completed=true;string app=Path.Combine(newTarget,"SysaNix-0.23.exe");try{if(!main.Checked)CreateClientShortcut(newTarget,app);CreateGuideShortcut(newTarget);}catch(Exception exception){System.Windows.Forms.MessageBox.Show(this,"Güncelleme tamamlandı; kısayol yenilenemedi: "+exception.Message);}
    System.Windows.Forms.MessageBox.Show(this,existing?("Güncelleme tamamlandı. Mevcut işletme, lisans ve bağlantı bilgileri korundu. Deneme süresi yeniden başlamaz.\r\nGeri dönüş yedeği: "+engine.Backup):"Kurulum tamamlandı. Ana bilgisayarda ilk işletme kurulumu sırasında 3 aylık deneme başlar.","SysaNix",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);
    // Before Complete, an existing install is rolled back and the service restarts if it had been
    // running. A new client install is rolled back. A new main install keeps its files and reports
    // the backup. After Complete, only a service left stopped is restarted. The finally block
    // removes the staging zip and folder on every path and ignores delete errors.
    try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(app,main.Checked?"--server-root "+Q(oldData):""){UseShellExecute=true});}catch(Exception exception){System.Windows.Forms.MessageBox.Show(this,"Kurulum tamamlandı. Programı kısayolundan açabilirsiniz: "+exception.Message);}Close();}catch(Exception ex){string message=ex.Message;if(engine!=null&&!completed){try{if(serviceChanged){InstalledUpdateHost.Stop();changed=true;}if(existing){engine.Rollback();if(stopped){InstalledUpdateHost.Start();changed=false;}message+=" Önceki sürüm ve veri yedeği geri yüklendi.";}else if(!main.Checked){engine.Rollback();}else message+=" Dosyalar ve yedek korundu: "+engine.Backup;}catch(Exception restore){message+=" Otomatik geri dönüş tamamlanamadı: "+restore.Message+" Yedek: "+engine.Backup;}}else if(changed&&stopped){try{InstalledUpdateHost.Start();}catch{}}status.Text=message;System.Windows.Forms.MessageBox.Show(this,message,"Kurulum / güncelleme",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);install.Enabled=true;}finally{Cursor=System.Windows.Forms.Cursors.Default;if(zip!=null&&File.Exists(zip))try{File.Delete(zip);}catch{}if(working!=null&&Directory.Exists(working))try{Directory.Delete(working,true);}catch{}}}
  private static void CreateGuideShortcut(string target){
   // If the guide file is absent, no shortcut is made. Both COM objects are released right after
   // Save, so the shell object is not held by the process.
   string guide=Path.Combine(target,"KULLANIM-KILAVUZU.html");if(!File.Exists(guide))return;dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic shortcut=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"SysaNix Kullanım Kılavuzu.lnk"));shortcut.TargetPath=guide;shortcut.WorkingDirectory=target;shortcut.IconLocation=Path.Combine(target,"logo.ico")+",0";shortcut.Description="SysaNix A’dan Z’ye Türkçe kullanım kılavuzu";shortcut.Save();System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
  }
  private static void CreateClientShortcut(string target,string app){
   // The desktop shortcut is rewritten on each run, so an update points it at the current
   // executable.
   dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic shortcut=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"SysaNix.lnk"));shortcut.TargetPath=app;shortcut.WorkingDirectory=target;shortcut.IconLocation=Path.Combine(target,"logo.ico")+",0";shortcut.Description="SysaNix istemci";shortcut.Save();System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
  }
 }
 /// <summary>
 /// Wraps a value in double quotes for a command line and doubles any inner quote. For example, a"b
 /// becomes "a""b".
 /// </summary>
 private static string Q(string value){return "\""+value.Replace("\"","\"\"")+"\"";}
}
