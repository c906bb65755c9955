/*
 * Exercises the update path end to end. UpdateServer, started on Ui.Feed with a version and the
 * Setup.exe beside the tests, answers the window's checks and downloads. Snapshots from
 * DownloadFolders taken before and after show whether a DesktopUpdate-* temp folder was left.
 * FindRelease and Download are also called directly, against a one-shot listener or the server, to
 * confirm that bad signatures, products, sizes and digests give null or raise
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class UpdateTests
{
    private static readonly string Setup=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Setup.exe");
    private static readonly byte[] SetupBytes=File.ReadAllBytes(Setup);
    /// <summary>
    /// Lowercase hex, the same form UpdateServer puts in its manifest, so the first Download call
    /// in the digest test fails on size alone.
    /// </summary>
    private static readonly string SetupSha256=string.Concat(SHA256.Create().ComputeHash(SetupBytes).Select(value=>value.ToString("x2")));

    private static string[] DownloadFolders()
    {
        return Directory.GetDirectories(Path.GetTempPath(),"DesktopUpdate-*");
    }

    private static string ShownLabel(string offered)
    {
        string label=null;
        // The label is read as soon as the script starts; the using block keeps the server up
        // until the window has closed.
        using(new UpdateServer(Ui.Feed,offered,Setup))
            Ui.Window(()=>false,null,async(window,button,updates)=>label=button.Text);
        return label;
    }

    [Fact]
    public void ShownWindowOffersOnlyANewerVersion()
    {
        Assert.Equal("Help · Update 1.1",ShownLabel("1.1.0.0"));
        Assert.Equal("Help",ShownLabel("1.0.0.0"));
    }

    [Fact]
    public void CheckForUpdatesSaysLatestOrCouldNotCheck()
    {
        string latest=null,down=null;
        UpdateServer server=new UpdateServer(Ui.Feed,"1.0.0.0",Setup);
        Ui.Window(()=>false,null,async(window,button,updates)=>
        {
            await Ui.Menu(updates,button,"Updates","Check for updates");
            latest=await Ui.Answer("OK");
            // Disposing the server between the checks closes its listener, so the second check
            // gets no answer and reports failure.
            server.Dispose();
            await Ui.Menu(updates,button,"Updates","Check for updates");
            down=await Ui.Answer("OK");
        });
        Assert.Contains("You have the latest version.",latest);
        Assert.Contains("Could not check for an update.",down);
    }

    [Fact]
    public void DownloadAndInstallStartsTheInstallerAndClosesTheWindow()
    {
        string[] before=DownloadFolders();
        string question=null;
        Form shown=null;
        using(new UpdateServer(Ui.Feed,"1.1.0.0",Setup))
            Ui.Window(()=>false,null,async(window,button,updates)=>
            {
                shown=window;
                await Ui.Menu(updates,button,"Updates","Download and install 1.1");
                Form message=await Ui.Dialog();
                question=Ui.Text(message);
                await Ui.Click(message,"Yes");
                await Ui.Until(()=>window.IsDisposed);
            });
        Assert.Contains("Download and install version 1.1?",question);
        Assert.True(shown.IsDisposed);
        // The folder the download created is the one temp folder that was not present before.
        string folder=DownloadFolders().Except(before).Single();
        string log=Path.Combine(folder,"Setup.log");
        // The started installer is expected to leave Setup.log in that folder; the test polls for
        // it for up to 10 seconds before reading it.
        for(int wait=0;!File.Exists(log)&&wait<10000;wait+=100)System.Threading.Thread.Sleep(100);
        Assert.Equal("/SILENT /CLOSEAPPLICATIONS /NORESTART /NORESTARTAPPLICATIONS /DESKTOPUPDATE=1",File.ReadAllText(log));
        Assert.True(File.Exists(Path.Combine(folder,"takesynch-1.1.0.0-Setup.exe")));
        Directory.Delete(folder,true);
    }

    [Fact]
    public void InstallWaitsWhileBusy()
    {
        string[] before=DownloadFolders();
        string message=null;
        using(new UpdateServer(Ui.Feed,"1.1.0.0",Setup))
            Ui.Window(()=>true,null,async(window,button,updates)=>
            {
                await Ui.Menu(updates,button,"Updates","Download and install 1.1");
                message=await Ui.Answer("OK");
            });
        Assert.Contains("Finish the current task before updating.",message);
        // Equal snapshots show that refusing while busy downloaded nothing.
        Assert.Equal(before,DownloadFolders());
    }

    private static DesktopUpdates.Release Served(string body,int status=200)
    {
        using(HttpListener listener=new HttpListener())
        {
            listener.Prefixes.Add(Ui.Feed);
            listener.Start();
            // Answers just one request, whatever its path, then closes the response; the listener
            // is disposed once FindRelease returns.
            Task.Run(()=>
            {
                HttpListenerResponse response=listener.GetContext().Response;
                byte[] bytes=Encoding.UTF8.GetBytes(body);
                response.StatusCode=status;
                response.OutputStream.Write(bytes,0,bytes.Length);
                response.Close();
            });
            return DesktopUpdates.FindRelease("takesynch",new Version(1,0,0,0));
        }
    }

    [Fact]
    public void FindReleaseTrustsOnlyASignedManifestForThisProduct()
    {
        Assert.Null(Served("",404));
        string release="{\"schema\":1,\"product\":\"PRODUCT\",\"version\":\"1.1.0.0\",\"size\":1,\"sha256\":\""+new string('0',64)+"\"}";
        // The payload names this product, so the expected error can come only from the signature.
        string forged="{\"payload\":\""+Convert.ToBase64String(Encoding.UTF8.GetBytes(release.Replace("PRODUCT","takesynch")))+"\",\"signature\":\""+Convert.ToBase64String(new byte[256])+"\"}";
        Assert.Equal("The update signature is invalid.",Assert.Throws<InvalidDataException>(()=>Served(forged)).Message);
        // This manifest is properly signed by UpdateServer.Envelope but names another product, so
        // it must fail on the product check, not on the signature.
        Assert.Equal("The signed update does not match this app.",Assert.Throws<InvalidDataException>(()=>Served(UpdateServer.Envelope(Encoding.UTF8.GetBytes(release.Replace("PRODUCT","music-usage"))))).Message);
    }

    [Fact]
    public void DownloadRefusesASizeOrDigestMismatchAndLeavesNoFile()
    {
        string[] before=DownloadFolders();
        using(new UpdateServer(Ui.Feed,"1.1.0.0",Setup))
        {
            // First the size is one byte too large with the right digest, then the size is right
            // with a wrong digest. Each must throw, and the final snapshot shows no folder
            // remains.
            Assert.Throws<InvalidDataException>(()=>DesktopUpdates.Download("takesynch",new DesktopUpdates.Release{version="1.1.0.0",size=SetupBytes.Length+1,sha256=SetupSha256}));
            Assert.Throws<InvalidDataException>(()=>DesktopUpdates.Download("takesynch",new DesktopUpdates.Release{version="1.1.0.0",size=SetupBytes.Length,sha256=new string('0',64)}));
        }
        Assert.Equal(before,DownloadFolders());
    }
}
