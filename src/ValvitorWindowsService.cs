using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

public class ValvitorWindowsService : ServiceBase
{
    private readonly string root;
    private SecureServerHost host;
    private Thread startup;
    private readonly ManualResetEvent stopped=new ManualResetEvent(false);

    public ValvitorWindowsService(string root,string name)
    {
        this.root=root;
        ServiceName=name;
        CanStop=true;
        AutoLog=true;
    }

    protected override void OnStart(string[] args)
    {
        startup=new Thread(delegate(){
            try
            {
                // The service polls for the ready marker every second instead of failing, so it
                // can be installed before setup has run; setting the stop event ends the wait at
                // once.
                while(!File.Exists(Path.Combine(root,"provision.ready")))
                    if(stopped.WaitOne(1000))return;
                // This catches a stop that arrives after the marker appeared, so no host is built
                // after OnStop has already run.
                if(stopped.WaitOne(0))return;
                host=new SecureServerHost(root,false);
                host.Start();
            }
            catch(Exception ex)
            {
                EventLog.WriteEntry("Sunucu başlatılamadı: "+ex.Message,EventLogEntryType.Error);
                // Stop is called from the startup thread itself, which is why OnStop skips joining
                // when it runs on that thread.
                Stop();
            }
        });
        startup.IsBackground=true;
        startup.Start();
    }

    protected override void OnStop()
    {
        stopped.Set();
        // The join is bounded to 20 seconds so a stuck startup cannot hold the service stop
        // forever.
        if(startup!=null && startup!=Thread.CurrentThread)startup.Join(20000);
        if(host!=null)host.Dispose();
    }
}
public static class ServerProgram
{
    public static void Main(string[] args)
    {
        string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SysaNix","Server012");
        string serviceName="SysaNix";
        // Stops one short of the end because every option reads the argument after it; a trailing
        // "--root" with no value is ignored.
        for(int i=0;i<args.Length-1;i++)
        {
            if(args[i]=="--root")root=Path.GetFullPath(args[i+1]);
            if(args[i]=="--name")serviceName=args[i+1];
        }
        try
        {
            if(Array.IndexOf(args,"--service")>=0){
                System.ServiceProcess.ServiceBase.Run(new ValvitorWindowsService(root,serviceName));
                return;
            }
            using(var host=new SecureServerHost(root,false))
            {
                host.Start();
                Console.WriteLine("SysaNix hizmeti hazır. Port: "+host.Port);
                using(var stopped=new ManualResetEvent(false))
                {
                    // Cancelling the event keeps the process alive so the using blocks dispose the
                    // host in order instead of the runtime killing it.
                    ConsoleCancelEventHandler h=delegate(object s,ConsoleCancelEventArgs e){e.Cancel=true;stopped.Set();};
                    Console.CancelKeyPress+=h;
                    stopped.WaitOne();
                }
            }
        }
        catch(Exception ex)
        {
            Console.Error.WriteLine("Sunucu başlatılamadı: "+ex.Message);
            Environment.ExitCode=1;
        }
    }
}
public sealed class ServerStore:IDisposable
{
 private IntPtr db;
 const int SQLITE_OK=0;const int SQLITE_ROW=100;const int SQLITE_DONE=101;
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern int sqlite3_open16(string path,out IntPtr db);
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern int sqlite3_close(IntPtr db);
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int length,out IntPtr stmt,IntPtr tail);
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern int sqlite3_step(IntPtr stmt);
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern int sqlite3_finalize(IntPtr stmt);
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern int sqlite3_bind_text(IntPtr stmt,int index,byte[] value,int length,IntPtr destructor);
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text(IntPtr stmt,int index);
 [System.Runtime.InteropServices.DllImport("winsqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] private static extern int sqlite3_column_bytes(IntPtr stmt,int index);
 public ServerStore(string path)
 {
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
  // A failed open can still return a handle, so Dispose is called to close it before throwing.
  if(sqlite3_open16(path,out db)!=SQLITE_OK){Dispose();throw new IOException("Sunucu veritabanı açılamadı.");}
  // WAL with synchronous FULL makes a committed write survive power loss; busy_timeout lets a
  // second connection wait up to 5 seconds instead of failing at once on a lock.
  Run("PRAGMA journal_mode=WAL");Run("PRAGMA synchronous=FULL");Run("PRAGMA busy_timeout=5000");
  // The CHECK constraint limits the table to one row, id 1, holding the whole state as one
  // payload.
  Run("CREATE TABLE IF NOT EXISTS server_state (id INTEGER PRIMARY KEY CHECK(id=1), payload TEXT NOT NULL)");
 }
 /// <summary>
 /// The SQL is sent with a trailing NUL and its length includes it, which SQLite accepts as a
 /// terminated string.
 /// </summary>
 private IntPtr Prepare(string sql){IntPtr s;byte[] b=System.Text.Encoding.UTF8.GetBytes(sql+"\0");if(sqlite3_prepare_v2(db,b,b.Length,out s,IntPtr.Zero)!=SQLITE_OK)throw new IOException("Veritabanı sorgusu hazırlanamadı.");return s;}
 private void Run(string sql){IntPtr s=Prepare(sql);try{int r=sqlite3_step(s);if(r!=SQLITE_DONE && r!=SQLITE_ROW)throw new IOException("Veritabanı işlemi tamamlanamadı.");}finally{sqlite3_finalize(s);}}
 public string Read()
 {
  IntPtr s=Prepare("SELECT payload FROM server_state WHERE id=1");
  // The byte count is read before the text pointer and used for the copy, so a payload with
  // embedded NULs is not cut short; no row returns null instead of throwing.
  try{int r=sqlite3_step(s);if(r==SQLITE_DONE)return null;if(r!=SQLITE_ROW)throw new IOException("Veritabanı okunamadı.");int len=sqlite3_column_bytes(s,0);byte[] b=new byte[len];System.Runtime.InteropServices.Marshal.Copy(sqlite3_column_text(s,0),b,0,len);return System.Text.Encoding.UTF8.GetString(b);}
  finally{sqlite3_finalize(s);}
 }
 public void Write(string json)
 {
  // BEGIN IMMEDIATE takes the write lock up front, so the replace cannot fail halfway because of
  // another writer.
  Run("BEGIN IMMEDIATE");
  try
  {
   IntPtr s=Prepare("INSERT OR REPLACE INTO server_state(id,payload) VALUES(1,?)");
   // A destructor value of -1 tells SQLite to copy the bytes, since the managed array may move
   // after this call returns.
   try{byte[] b=System.Text.Encoding.UTF8.GetBytes(json);if(sqlite3_bind_text(s,1,b,b.Length,new IntPtr(-1))!=SQLITE_OK || sqlite3_step(s)!=SQLITE_DONE)throw new IOException("Veritabanı kaydı başarısız.");}finally{sqlite3_finalize(s);}
   Run("COMMIT");
  }catch{try{Run("ROLLBACK");}catch{}throw;}
 }
 public string ReadIssuer()
 {
  Run("CREATE TABLE IF NOT EXISTS server_security (id INTEGER PRIMARY KEY CHECK(id=1), issuer TEXT NOT NULL)");
  IntPtr s=Prepare("SELECT issuer FROM server_security WHERE id=1");
  // Records longer than 20000 bytes are rejected, the same limit applied to the publisher key file
  // during setup.
  try{int r=sqlite3_step(s);if(r==SQLITE_DONE)return null;if(r!=SQLITE_ROW)throw new IOException("Yayıncı güven kaydı okunamadı.");int len=sqlite3_column_bytes(s,0);if(len>20000)throw new InvalidDataException("Yayıncı güven kaydı geçersiz.");byte[] b=new byte[len];System.Runtime.InteropServices.Marshal.Copy(sqlite3_column_text(s,0),b,0,len);return System.Text.Encoding.UTF8.GetString(b);}finally{sqlite3_finalize(s);}
 }
 public void PinIssuer(string issuer)
 {
  string old=ReadIssuer();
  // The first publisher pinned is permanent: the same value again is a no-op, and a different one
  // throws.
  if(old!=null){if(old!=issuer)throw new InvalidDataException("Sunucunun kayıtlı lisans yayıncısı değiştirilemez.");return;}
  IntPtr s=Prepare("INSERT INTO server_security(id,issuer) VALUES(1,?)");
  try{byte[] b=System.Text.Encoding.UTF8.GetBytes(issuer);if(sqlite3_bind_text(s,1,b,b.Length,new IntPtr(-1))!=SQLITE_OK || sqlite3_step(s)!=SQLITE_DONE)throw new IOException("Yayıncı güven kaydı sabitlenemedi.");}finally{sqlite3_finalize(s);}
 }
 public void Dispose(){if(db!=IntPtr.Zero){sqlite3_close(db);db=IntPtr.Zero;}}
}
public class ConnectionProfile{public string Host="127.0.0.1";public int Port=47120;public string Fingerprint;public string Tenant;}
public class ServerConfiguration
{
 public int Port=47120;
 public string Address="127.0.0.1";
 public string OwnerEmail="owner@mail.example";
}
public static class ServiceProvision
{
 public static string Fingerprint(System.Security.Cryptography.X509Certificates.X509Certificate cert)
 {
  using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-","");
 }
 public static ConnectionProfile Create(string root,string tenant,string business,string user,string password,int port,bool lan)
 {
  BusinessServer.ValidateSetup(tenant,business,user,password);
  if(port<1024 || port>65535)throw new ArgumentException("Port 1024–65535 arasında olmalı.");
  root=Path.GetFullPath(root);Directory.CreateDirectory(root);
  if(File.Exists(Path.Combine(root,"server.db"))) throw new InvalidOperationException("Sunucu alanı zaten kurulu. Mevcut bağlantı profilini kullanın.");
  // Seed files are copied only when absent, so a publisher key or trial licence already placed in
  // the root is never overwritten by the copies next to the executable.
  foreach(string seed in new[]{"issuer-public.xml","trial-license.ytlicense","trial-enabled.yttrial"}){string source=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,seed),target=Path.Combine(root,seed);if(File.Exists(source)&&!File.Exists(target))File.Copy(source,target,false);}
  string[] allowedSeedFiles=new[]{"issuer-public.xml","trial-license.ytlicense","trial-enabled.yttrial","running.lock"};
  // Only the seed files and the lock left by a running host may exist before first setup; any
  // other entry aborts here, before permissions are changed or anything else is written.
  if(Directory.GetFileSystemEntries(root).Any(x=>!allowedSeedFiles.Contains(Path.GetFileName(x),StringComparer.OrdinalIgnoreCase)))throw new InvalidOperationException("İlk kurulum klasöründe yalnız lisans yayıncı anahtarı ve deneme lisansı bulunabilir. Diğer dosyalar değiştirilmedi.");
  string issuerPath=Path.Combine(root,"issuer-public.xml"),trialPath=Path.Combine(root,"trial-license.ytlicense");SignedLicense trial=null;string issuerXml=null;
  if(File.Exists(issuerPath)){if(new FileInfo(issuerPath).Length>20000)throw new InvalidDataException("Yayıncı anahtarı geçersiz.");issuerXml=LicensePolicy.NormalizePublicKey(File.ReadAllText(issuerPath,System.Text.Encoding.UTF8));}
  // Inheritance from the parent is cut and no inherited rules are kept, so only the current user,
  // LocalSystem and Administrators get full control of everything created below the root.
  if(File.Exists(trialPath)){if(issuerXml==null || new FileInfo(trialPath).Length>80000)throw new InvalidDataException("Deneme lisansı veya yayıncı anahtarı eksik/geçersiz.");trial=WireJson.Decode<SignedLicense>(File.ReadAllText(trialPath,System.Text.Encoding.UTF8));new LicensePolicy(null,issuerXml,true).Verify(trial,tenant);}
  // Windows ACLs only: Mono has no current-user SID nor Directory.SetAccessControl, and there the
  // folder keeps the file-system permissions it was created with.
  if(Environment.OSVersion.Platform==PlatformID.Win32NT){var acl=new System.Security.AccessControl.DirectorySecurity();acl.SetAccessRuleProtection(true,false);foreach(var sid in new[]{System.Security.Principal.WindowsIdentity.GetCurrent().User,new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid,null),new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,null)})acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));
  // LocalService can read, write and delete data but gets neither ChangePermissions nor
  // TakeOwnership, so a host running under that account cannot widen the folder's access.
  acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalServiceSid,null),System.Security.AccessControl.FileSystemRights.ReadData|System.Security.AccessControl.FileSystemRights.WriteData|System.Security.AccessControl.FileSystemRights.AppendData|System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes|System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes|System.Security.AccessControl.FileSystemRights.ExecuteFile|System.Security.AccessControl.FileSystemRights.ReadAttributes|System.Security.AccessControl.FileSystemRights.WriteAttributes|System.Security.AccessControl.FileSystemRights.Delete|System.Security.AccessControl.FileSystemRights.ReadPermissions|System.Security.AccessControl.FileSystemRights.Synchronize,System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));
  Directory.SetAccessControl(root,acl);}
  // The exclusive provision lock serialises concurrent setups; the second server.db check inside
  // it catches a setup that finished between the first check and taking the lock.
  using(var setupLock=new FileStream(Path.Combine(root,"provision.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
  {
   if(File.Exists(Path.Combine(root,"server.db")))throw new InvalidOperationException("Sunucu alanı zaten var. Mevcut kuruluma bağlantı profilini kullanın.");
   // The PFX password is random per install and is stored only as a machine-scope DPAPI blob in
   // key.bin, so only this computer can turn it back into the password.
   string pass=WireJson.Random();using(var rsaPair=new System.Security.Cryptography.RSACryptoServiceProvider(3072))
   {
    // BouncyCastle builds the self-signed certificate and its PFX, because Mono has no
    // CertificateRequest: SHA256withRSA, the same critical extensions (no CA; key encipherment
    // and digital signature; server authentication).
    var keys=Org.BouncyCastle.Security.DotNetUtilities.GetRsaKeyPair(rsaPair);var name=new Org.BouncyCastle.Asn1.X509.X509Name("CN=SysaNix Local Service");var gen=new Org.BouncyCastle.X509.X509V3CertificateGenerator();
    gen.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(1,Guid.NewGuid().ToByteArray()));gen.SetIssuerDN(name);gen.SetSubjectDN(name);gen.SetPublicKey(keys.Public);gen.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.BasicConstraints,true,new Org.BouncyCastle.Asn1.X509.BasicConstraints(false));
    gen.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.KeyUsage,true,new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment|Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature));gen.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.ExtendedKeyUsage,true,new Org.BouncyCastle.Asn1.X509.ExtendedKeyUsage(Org.BouncyCastle.Asn1.X509.KeyPurposeID.id_kp_serverAuth));
    // The validity window starts five minutes in the past so a client clock slightly behind the
    // server still passes the NotBefore check in BusinessClient.
    gen.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));gen.SetNotAfter(DateTime.UtcNow.AddYears(2));
    var pkcs12=new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();pkcs12.SetKeyEntry("SysaNix",new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(keys.Private),new[]{new Org.BouncyCastle.Pkcs.X509CertificateEntry(gen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA",keys.Private)))});
    var pfx=new MemoryStream();pkcs12.Save(pfx,pass.ToCharArray(),new Org.BouncyCastle.Security.SecureRandom());
    using(var cert=new System.Security.Cryptography.X509Certificates.X509Certificate2(pfx.ToArray(),pass))
    {
     File.WriteAllBytes(Path.Combine(root,"server.pfx"),pfx.ToArray());
     File.WriteAllBytes(Path.Combine(root,"key.bin"),System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(pass),null,System.Security.Cryptography.DataProtectionScope.LocalMachine));
     // The fingerprint written into the profile is the only thing a client uses to trust this
     // certificate; a new certificate needs a new connection.json for every client.
     var profile=new ConnectionProfile{Host=lan?Environment.MachineName:"127.0.0.1",Tenant=tenant,Port=port,Fingerprint=Fingerprint(cert)};
     File.WriteAllText(Path.Combine(root,"connection.json"),WireJson.Encode(profile),System.Text.Encoding.UTF8);
    }
   }
   // A seeded trial is started only when there is no verified trial licence; a marker file with
   // any other content stops setup before the database is created.
   File.WriteAllText(Path.Combine(root,"server.json"),WireJson.Encode(new ServerConfiguration{Port=port,Address=lan?"0.0.0.0":"127.0.0.1"}),System.Text.Encoding.UTF8);bool seededTrial=File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"trial-enabled.yttrial")) && trial==null;if(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"trial-enabled.yttrial")) && File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"trial-enabled.yttrial"),System.Text.Encoding.UTF8).Trim()!="SYSANIX-3-AY-TRIAL-v1")throw new InvalidDataException("Müşteri deneme paketi dosyası geçersiz.");
   // The license requirement flag is on whenever a trial or licence will be installed, so the
   // database is created with licensing enforced from its first write.
   using(var setup=new BusinessServer(Path.Combine(root,"server.db"),seededTrial || trial!=null,false))
   {
    setup.Bootstrap(tenant,business,user,password);
    if(trial!=null)setup.InstallLicenseLocal(tenant,trial,"Otomatik müşteri lisansı");else if(seededTrial)setup.StartTrialLocal(tenant);
   }
   // provision.ready is written last; the service waits for it, so it never opens a half-built
   // root.
   File.WriteAllText(Path.Combine(root,"provision.ready"),"012");
   // The profile is read back from disk so the caller receives exactly what clients will load.
   return WireJson.Decode<ConnectionProfile>(File.ReadAllText(Path.Combine(root,"connection.json")));
  }
 }
 public static System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate(string root)
 {
  string pass=System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(root,"key.bin")),null,System.Security.Cryptography.DataProtectionScope.LocalMachine));
  return new System.Security.Cryptography.X509Certificates.X509Certificate2(File.ReadAllBytes(Path.Combine(root,"server.pfx")),pass,System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet);
 }
}
public static class Framing
{
 public static void Send(System.IO.Stream stream,string text)
 {
  // The length prefix is 4 bytes in network order; a 5-byte payload is sent as 00 00 00 05
  // followed by the bytes.
  byte[] payload=System.Text.Encoding.UTF8.GetBytes(text);if(payload.Length>12000000)throw new System.IO.InvalidDataException("İleti çok büyük.");byte[] len=BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(payload.Length));
  stream.Write(len,0,4);stream.Write(payload,0,payload.Length);stream.Flush();
 }
 static void ReadAll(System.IO.Stream s,byte[] b){int off=0;while(off<b.Length){int n=s.Read(b,off,b.Length-off);if(n==0)throw new System.IO.EndOfStreamException();off+=n;}}
 public static string Receive(System.IO.Stream s)
 {
  // Zero-length and over-12000000-byte frames are refused before any allocation; the decoder
  // throws on invalid UTF-8 rather than replacing bytes.
  byte[] h=new byte[4];ReadAll(s,h);int len=System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(h,0));if(len<1 || len>12000000)throw new System.IO.InvalidDataException("İleti sınırı aşıldı.");byte[] b=new byte[len];ReadAll(s,b);return new System.Text.UTF8Encoding(false,true).GetString(b);
 }
}
public sealed class SecureServerHost:IDisposable
{
 private readonly BusinessServer server;private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
 private readonly System.Net.Sockets.TcpListener listener;private readonly System.IO.FileStream rootLock;private volatile bool running;private Thread accept;private Timer backupTimer;
 public int Port{get{return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;}}
 private readonly System.Threading.Semaphore slots=new System.Threading.Semaphore(16,16);
 public SecureServerHost(string root,bool allowUnlicensedDevelopment=false)
 {
  // running.lock is held exclusively for the host's lifetime, so a second host on the same root
  // fails here; setup also allows this file to be present.
  rootLock=new FileStream(Path.Combine(root,"running.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // Mono checks FileShare only inside one process, so a byte-range lock also stops a host in
  // another process. The sandbox e-delivery provider is the only adapter compiled in; a live
  // integrator would need RegisterEDeliveryProvider with production approval.
  try{rootLock.Lock(0,1);cert=ServiceProvision.Certificate(root);var config=WireJson.Decode<ServerConfiguration>(File.ReadAllText(Path.Combine(root,"server.json")));server=new BusinessServer(Path.Combine(root,"server.db"),!allowUnlicensedDevelopment,allowUnlicensedDevelopment);server.RegisterEDeliveryProvider(new EDeliveryLocalDemo());listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(config.Address),config.Port);}
  catch{rootLock.Dispose();throw;}
 }
 public void Start()
 {
  listener.Start();running=true;backupTimer=new Timer(delegate(object _){if(running)server.RunDueBackups(DateTime.UtcNow);},null,TimeSpan.FromSeconds(30),TimeSpan.FromMinutes(5));accept=new Thread(Accept){IsBackground=true};accept.Start();
 }
 private void Accept()
 {
  while(running){
   try{
    var client=listener.AcceptTcpClient();
    // At most 16 connections are served at once; extra clients are closed immediately instead of
    // queued.
    if(!slots.WaitOne(0)){client.Close();continue;}
    ThreadPool.QueueUserWorkItem(delegate(object o){
     // Any failure in one connection is dropped so it cannot stop the accept loop; the slot is
     // always released.
     try{using(var c=client){c.ReceiveTimeout=12000;c.SendTimeout=12000;using(var ssl=new System.Net.Security.SslStream(c.GetStream(),false)){ssl.ReadTimeout=12000;ssl.WriteTimeout=12000;ssl.AuthenticateAsServer(cert,false,System.Security.Authentication.SslProtocols.Tls12,false);var request=WireJson.Decode<ApiRequest>(Framing.Receive(ssl));Framing.Send(ssl,WireJson.Encode(server.Handle(request)));}}}catch{}finally{slots.Release();}
    });
   }catch(System.Net.Sockets.SocketException){if(running)Thread.Sleep(100);}
   catch(System.ObjectDisposedException){return;}
  }
 }
 /// <summary>
 /// Taking all 16 slots waits until every in-flight request has finished before the server and
 /// certificate are disposed.
 /// </summary>
 public void Dispose(){running=false;if(backupTimer!=null)backupTimer.Dispose();if(listener!=null)listener.Stop();if(accept!=null)accept.Join(2000);for(int i=0;i<16;i++)slots.WaitOne();if(server!=null)server.Dispose();if(cert!=null)cert.Dispose();rootLock.Dispose();slots.Dispose();}
}
public sealed partial class BusinessClient
{
 public readonly ConnectionProfile Profile;
 public string Token,Role,Name;
 public BusinessSnapshot Current;
 public LicenseInfo License;
 public BusinessClient(ConnectionProfile profile)
 {
  // A fingerprint must be 64 characters, the hex form of a SHA-256 hash.
  if(profile==null || string.IsNullOrWhiteSpace(profile.Fingerprint) || profile.Fingerprint.Length!=64 || profile.Port<1 || profile.Port>65535 || string.IsNullOrWhiteSpace(profile.Host))throw new ArgumentException("Bağlantı profili geçersiz.");
  Profile=profile;
 }
 public ApiResponse Call(ApiRequest q)
 {
  q.ProtocolVersion=9;if(q.Token==null)q.Token=Token;if(q.Tenant==null)q.Tenant=Profile.Tenant;
  using(var c=new System.Net.Sockets.TcpClient()){
   var connect=c.BeginConnect(Profile.Host,Profile.Port,null,null);using(connect.AsyncWaitHandle){if(!connect.AsyncWaitHandle.WaitOne(5000))throw new System.IO.IOException("Sunucuya ulaşılamadı. Ana bilgisayarı ve ağı kontrol edin.");c.EndConnect(connect);}
   c.ReceiveTimeout=15000;c.SendTimeout=15000;
   // Certificate trust rests only on the pinned fingerprint and the validity dates, so chain and
   // name errors from the self-signed certificate are ignored.
   var stream=c.GetStream();bool leave=false;System.Net.Security.RemoteCertificateValidationCallback validate=delegate(object s,System.Security.Cryptography.X509Certificates.X509Certificate cert,System.Security.Cryptography.X509Certificates.X509Chain chain,System.Net.Security.SslPolicyErrors errors){if(cert==null)return false;using(var x=new System.Security.Cryptography.X509Certificates.X509Certificate2(cert))return DateTime.UtcNow>=x.NotBefore.ToUniversalTime() && DateTime.UtcNow<=x.NotAfter.ToUniversalTime() && string.Equals(ServiceProvision.Fingerprint(cert),Profile.Fingerprint,StringComparison.OrdinalIgnoreCase);};
   using(var ssl=new System.Net.Security.SslStream(stream,leave,validate)){ssl.ReadTimeout=15000;ssl.WriteTimeout=15000;ssl.AuthenticateAsClient(Profile.Host,null,System.Security.Authentication.SslProtocols.Tls12,false);Framing.Send(ssl,WireJson.Encode(q));return OfflineGuidance.AddHint(WireJson.Decode<ApiResponse>(Framing.Receive(ssl)));}
  }
 }
 public ApiResponse Require(ApiRequest q){ApiResponse r=Call(q);if(!r.Ok)throw new InvalidOperationException(r.Error);return r;}
 public void Login(string name,string password,string mfaCode=null){ApiResponse r=Require(new ApiRequest{Op="login",Name=name,Password=password,MfaCode=mfaCode});Token=r.Token;Name=r.Name;Role=r.Role;Current=r.Snapshot;License=r.License;}
 public BusinessSnapshot Read(){Current=Require(new ApiRequest{Op="read"}).Snapshot;return Current;}
 /// <summary>
 /// Commit returns a failed response instead of throwing, so the caller can read a revision
 /// conflict from it.
 /// </summary>
 public ApiResponse Commit(BusinessData data,string requestId,long revision){ApiResponse r=Call(new ApiRequest{Op="commit",Data=data,RequestId=requestId,Revision=revision});if(r.Ok)Current=r.Snapshot;return r;}
 /// <summary>
 /// The token and snapshot are cleared even when the server rejects logout.
 /// </summary>
 public void Logout(){try{Require(new ApiRequest{Op="logout"});}finally{Token=null;Current=null;}}
}
public class PendingWrite{public string User,Tenant,Fingerprint;public ApiRequest Request;}
public class BackupEnvelope{public int FormatVersion;public int DataSchemaVersion;public string ProducerVersion;public string Tenant;public DateTime CreatedUtc;public BusinessData Data;
 public EDocumentNumberState DeliveryNumbers=new EDocumentNumberState();
 public List<EDeliveryState>DeliveryArchives=new List<EDeliveryState>();}
