// Stand-in for the update server at https://downloads.example/updates/: on 127.0.0.1 it serves
// <product>/latest.json, signed with UpdateSigningKey.xml (the private half of src/Installer/src/UpdatePublicKey.xml),
// offering the version and installer file it was started with, and <product>/<product>-<version>-Setup.exe.
// Usage: mono UpdateServer.exe <version, such as 1.1.0.0> <installer file> [port, 8080 when left out]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class UpdateServer:IDisposable
{
    private readonly HttpListener listener=new HttpListener();
    private readonly string version,installer;

    public UpdateServer(string prefix,string version,string installer)
    {
        this.version=version;
        this.installer=installer;
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve){IsBackground=true}.Start(new Uri(prefix).AbsolutePath);
    }

    public static void Main(string[] args)
    {
        string prefix="http://127.0.0.1:"+(args.Length>2?args[2]:"8080")+"/updates/";
        new UpdateServer(prefix,args[0],args[1]);
        Console.WriteLine("Serving "+args[1]+" as version "+args[0]+" at "+prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        listener.Close();
    }

    public static string Envelope(byte[] payload)
    {
        using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())
        using(StreamReader key=new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("UpdateSigningKey.xml")))
        {
            rsa.PersistKeyInCsp=false;
            rsa.FromXmlString(key.ReadToEnd());
            return new JavaScriptSerializer().Serialize(new{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(rsa.SignData(payload,"SHA256"))});
        }
    }

    private void Serve(object root)
    {
        while(true)
        {
            HttpListenerContext context;
            try{context=listener.GetContext();}
            catch(Exception){return;}
            using(HttpListenerResponse response=context.Response)
            {
                string[] path=context.Request.Url.AbsolutePath.Substring(((string)root).Length).Split('/');
                byte[] body=null;
                if(path.Length==2&&path[1]=="latest.json")body=Encoding.UTF8.GetBytes(Manifest(path[0]));
                else if(path.Length==2&&path[1]==path[0]+"-"+version+"-Setup.exe")body=File.ReadAllBytes(installer);
                if(body==null)response.StatusCode=404;
                else
                {
                    response.ContentLength64=body.Length;
                    response.OutputStream.Write(body,0,body.Length);
                }
            }
        }
    }

    private string Manifest(string product)
    {
        byte[] file=File.ReadAllBytes(installer);
        StringBuilder digest=new StringBuilder(64);
        using(SHA256 sha=SHA256.Create())foreach(byte value in sha.ComputeHash(file))digest.Append(value.ToString("x2"));
        return Envelope(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new{schema=1,product,version,size=file.LongLength,sha256=digest.ToString()})));
    }
}
