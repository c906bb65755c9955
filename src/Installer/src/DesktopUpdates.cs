/*
 * Adds a Help menu to a WinForms window that checks for a signed update when the window is first
 * shown, and can download, verify and launch a newer installer. Check runs FindRelease on a worker
 * thread. FindRelease fetches a small manifest, verifies an RSA signature over its payload with an
 * embedded public key, validates the fields, and keeps the release only if it is newer than the
 * running assembly. Install uses Download to fetch the installer into a unique temp folder, checks
 * its size and hash again, starts it silently and closes the window. Check and Install share the
 * active flag, so only one of them runs at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// No network happens until a window has painted.
internal sealed class DesktopUpdates
{
    /// <summary>
    /// Caps both the manifest bytes read from the network and the serializer's MaxJsonLength, at
    /// 16384.
    /// </summary>
    private const int ManifestLimit=16384;
    /// <summary>
    /// 256 MiB, that is 268,435,456 bytes; the largest installer size a signed release may declare.
    /// </summary>
    private const long InstallerLimit=256L*1024L*1024L;
    /// <summary>
    /// Read once, at type initialization. Paths are built by plain concatenation with a product
    /// name, so the value is expected to end with a slash.
    /// </summary>
    private static readonly string Feed=Environment.GetEnvironmentVariable("DESKTOP_UPDATE_FEED")??"https://downloads.example/updates/";

    /// <summary>
    /// One menu is reused; OpenHelp rebuilds its items each time it opens.
    /// </summary>
    private readonly ContextMenuStrip help=new ContextMenuStrip();
    private readonly Form window;
    private readonly Button button;
    private readonly string product,name;
    /// <summary>
    /// The callbacks below are invoked on each use, so the busy, licence and language state is
    /// always read live.
    /// </summary>
    private readonly Func<bool> isBusy;
    private readonly Func<bool> lithuanian;
    private readonly Func<bool> activated;
    /// <summary>
    /// Null means no newer release is known. Check assigns it; SetLabel, OpenHelp and Install read
    /// it.
    /// </summary>
    private Release available;
    /// <summary>
    /// Guard shared by Check and Install. While it is set, a second check or install returns at
    /// once, and the matching menu entries are disabled.
    /// </summary>
    private bool active;

    public DesktopUpdates(Form window,Button button,string product,Func<bool> isBusy,Func<bool> activated,Func<bool> lithuanian=null)
    {
        this.window=window;
        this.button=button;
        this.product=product;
        this.isBusy=isBusy;
        this.activated=activated;
        // Without a language callback, every string falls back to English.
        this.lithuanian=lithuanian??(()=>false);
        // The assembly's simple name serves as the About heading and the caption of link errors.
        name=Assembly.GetExecutingAssembly().GetName().Name;
        button.AutoEllipsis=true;
        SetLabel();
        // The automatic check passes false, so it shows no message on success or failure.
        window.Shown+=async(sender,args)=>await Check(false);
        button.Click+=(sender,args)=>OpenHelp();
        // The menu is not among the form's controls, so it is disposed here when the form closes.
        window.FormClosed+=(sender,args)=>help.Dispose();
    }

    public void SetLabel()
    {
        button.Text=available==null?L("Help","Pagalba"):L("Help · Update ","Pagalba · ")+DisplayVersion(available.ParsedVersion);
        button.AccessibleName=button.Text;
    }

    private void OpenHelp()
    {
        // Removes and disposes the previous items one by one, so the rebuilt menu reflects the
        // current active and available state.
        while(help.Items.Count>0)
        {
            ToolStripItem item=help.Items[0];
            help.Items.RemoveAt(0);
            item.Dispose();
        }
        help.Items.Add(L("Quick Start","Trumpa instrukcija"),null,(sender,args)=>ShowQuickStart());
        ToolStripMenuItem updates=new ToolStripMenuItem(L("Updates","Naujinimai"));
        updates.DropDownItems.Add(L("Checked automatically at startup","Tikrinama paleidžiant programą")).Enabled=false;
        updates.DropDownItems.Add(L("Check for updates","Tikrinti naujinimus"),null,async(sender,args)=>await Check(true)).Enabled=!active;
        // The install entry appears only when Check has found a newer release.
        if(available!=null)updates.DropDownItems.Add(L("Download and install ","Atsisiųsti ir įdiegti ")+DisplayVersion(available.ParsedVersion),null,async(sender,args)=>await Install()).Enabled=!active;
        updates.DropDownItems.Add(L("What’s new","Kas naujo"),null,(sender,args)=>OpenLink(Page("#release-notes")));
        help.Items.Add(updates);
        help.Items.Add(L("About","Apie programą"),null,(sender,args)=>ShowAbout());
        // Opens the menu directly below the button.
        help.Show(button,new System.Drawing.Point(0,button.Height));
    }

    private string Page(string section)
    {
        return "https://downloads.example/"+product+"/"+section;
    }

    private void ShowQuickStart()
    {
        string body;
        // The product string picks the text. Only the fallback text has a Lithuanian version.
        if(product=="takesynch")
            body="1. Export the shooting-day timelines as DRT files in Resolve.\n\n2. Open the destination Resolve project, add the DRTs and click Sync to Resolve. Batch files must share a frame rate.\n\n3. Open the scene timelines from the new bin. Audio-only takes join their scene. Review leftover video in Unmatched.";
        else if(product=="music-usage")
            body="1. Open the timeline you want to report on in Resolve Studio.\n\n2. Click Scan active timeline. Review the results, and use Mark track as music if a music track needs to be included.\n\n3. Choose Save Excel… to export the music usage report.";
        else body=L("1. Export the edited timeline as a DRT in Resolve.\n\n2. Open the DRT, keep the source media online and choose an AAF destination.\n\n3. Choose the audio mode. In trimmed mode, choose handles per side. Convert to AAF, then import the AAF into Pro Tools.","1. Eksportuokite sumontuotą „Resolve“ timeline į DRT.\n\n2. Atidarykite DRT, pasirūpinkite, kad garso šaltiniai būtų pasiekiami, ir pasirinkite AAF išvestį.\n\n3. Pasirinkite garso režimą. Apkarpymo režime nustatykite „handles“ trukmę kiekvienai pusei. Sukurkite AAF ir importuokite į „Pro Tools“.");
        ShowInfo(L("Quick Start","Trumpa instrukcija"),body,L("Full guide","Visas vadovas"),Page("#quick-start"),null);
    }

    private void ShowAbout()
    {
        // Licence state comes from the activated callback each time About opens.
        string body=name+" "+DisplayVersion(Assembly.GetExecutingAssembly().GetName().Version)+"\n\n"+(activated()?L("License active","Licencija aktyvi"):L("Activation required","Reikia aktyvuoti"));
        ShowInfo(L("About","Apie programą"),body,L("Release notes","Leidimų pastabos"),Page("#release-notes"),L("Contact support","Susisiekti su pagalba"));
    }

    /// <summary>
    /// Builds a modal dialog in code. A support button is added only when a support label is given.
    /// </summary>
    private void ShowInfo(string title,string body,string linkLabel,string link,string support=null)
    {
        // Disposing the box after ShowDialog returns also disposes the controls added to it.
        using(Form box=new Form())
        {
            box.Text=title;
            box.AutoSize=true;
            box.AutoSizeMode=AutoSizeMode.GrowAndShrink;
            box.FormBorderStyle=FormBorderStyle.FixedDialog;
            box.MinimizeBox=box.MaximizeBox=box.ShowInTaskbar=false;
            box.StartPosition=FormStartPosition.CenterParent;
            box.Font=window.Font;
            box.BackColor=window.BackColor;
            box.ForeColor=window.ForeColor;
            FlowLayoutPanel panel=new FlowLayoutPanel();
            panel.AutoSize=true;
            panel.AutoSizeMode=AutoSizeMode.GrowAndShrink;
            panel.FlowDirection=FlowDirection.TopDown;
            panel.WrapContents=false;
            panel.Padding=new Padding(18);
            // A maximum width of 440 with height 0 wraps the text at 440 pixels and lets the
            // height grow.
            panel.Controls.Add(new Label{Text=body,AutoSize=true,MaximumSize=new System.Drawing.Size(440,0),Margin=new Padding(3,3,3,14)});
            FlowLayoutPanel actions=new FlowLayoutPanel();
            actions.AutoSize=true;
            actions.WrapContents=false;
            Action<string,string> add=delegate(string label,string url)
            {
                Button link=new Button{Text=label,AutoSize=true,ForeColor=window.ForeColor,FlatStyle=FlatStyle.Flat};
                link.Click+=(sender,args)=>OpenLink(url);
                actions.Controls.Add(link);
            };
            add(linkLabel,link);
            if(support!=null)add(support,"mailto:support@downloads.example");
            Button close=new Button{Text=L("Close","Uždaryti"),AutoSize=true,ForeColor=window.ForeColor,FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.Cancel};
            actions.Controls.Add(close);
            panel.Controls.Add(actions);
            box.Controls.Add(panel);
            // Because Close is the cancel button and returns Cancel, Esc dismisses the dialog.
            box.CancelButton=close;
            box.ShowDialog(window);
        }
    }

    private void OpenLink(string address)
    {
        try
        {
            // Shell execution lets Windows pass web and mailto addresses to their default
            // handlers.
            Process.Start(new ProcessStartInfo(address){UseShellExecute=true});
        }
        catch(System.ComponentModel.Win32Exception)
        {
            // Only Win32Exception is caught here; other failures propagate to the menu handler.
            MessageBox.Show(window,L("Could not open this address.","Nepavyko atidaryti šio adreso.")+"\n"+address,name);
        }
    }

    private string L(string en,string lt)
    {
        return lithuanian()?lt:en;
    }

    private static string DisplayVersion(Version version)
    {
        return version.ToString(version.Revision>0?4:(version.Build>0?3:2));
    }

    /// <summary>
    /// Outer manifest JSON. The payload is base64 Release JSON, and the signature is base64 over
    /// the decoded payload bytes. The lower-case property names match the JSON keys.
    /// </summary>
    public sealed class Envelope
    {
        public string payload{get;set;}
        public string signature{get;set;}
    }

    public sealed class Release
    {
        public int schema{get;set;}
        public string product{get;set;}
        public string version{get;set;}
        public long size{get;set;}
        public string sha256{get;set;}
        /// <summary>
        /// Ignored by the serializer, so it cannot come from JSON. FindRelease sets it only after
        /// validation.
        /// </summary>
        [ScriptIgnore]public Version ParsedVersion{get;set;}
    }

    private async Task Check(bool interactive)
    {
        // A check requested during an install or another check is dropped silently.
        if(active)return;
        active=true;
        try
        {
            // If LatestRelease throws, the assignment never happens and any previously found
            // release stays available.
            available=await Task.Run(()=>LatestRelease());
            // The window may have closed while the check was awaited.
            if(interactive&&available==null&&!window.IsDisposed)MessageBox.Show(window,L("You have the latest version.","Turite naujausią versiją."),window.Text);
            else if(interactive&&!window.IsDisposed)MessageBox.Show(window,L("Update available. Open Help → Updates to install it or read what’s new.","Yra naujinimas. Diegimą ir aprašą rasite Pagalba → Naujinimai."),window.Text);
        }
        catch(Exception error)
        {
            if(interactive&&!window.IsDisposed)MessageBox.Show(window,L("Could not check for an update.","Nepavyko patikrinti naujinimų.")+Environment.NewLine+error.Message,window.Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        finally
        {
            active=false;
            if(!window.IsDisposed)SetLabel();
        }
    }

    /// <summary>
    /// Returns null when the feed answers 404 or the signed version is not newer. Any other
    /// network, signature or validation failure throws.
    /// </summary>
    internal static Release FindRelease(string product,Version current)
    {
        byte[] manifest;
        try
        {
            using(HttpWebResponse response=Request(Feed+product+"/latest.json"))
            using(Stream source=response.GetResponseStream())
            using(MemoryStream copy=new MemoryStream())
            {
                // A manifest over 16384 bytes throws before it is parsed.
                CopyBounded(source,copy,ManifestLimit);
                manifest=copy.ToArray();
            }
        }
        catch(WebException error)
        {
            // Only a 404 counts as "no release"; its response is disposed and null is returned.
            // Other web errors are rethrown.
            using(HttpWebResponse response=error.Response as HttpWebResponse)
                if(response!=null&&response.StatusCode==HttpStatusCode.NotFound)return null;
            throw;
        }
        JavaScriptSerializer serializer=new JavaScriptSerializer();
        serializer.MaxJsonLength=ManifestLimit;
        // Limits JSON nesting depth.
        serializer.RecursionLimit=8;
        Envelope envelope=serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(manifest));
        // The payload is parsed only after its signature checks out, so unsigned JSON is never
        // read as a Release.
        byte[] payload=Convert.FromBase64String(envelope.payload);
        using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(new CspParameters(24)))
        using(Stream keyStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey.xml"))
        using(StreamReader keyReader=new StreamReader(keyStream))
        {
            // Keeps the imported key out of persistent key storage.
            rsa.PersistKeyInCsp=false;
            rsa.FromXmlString(keyReader.ReadToEnd());
            // Hashes the decoded payload bytes with SHA-256 and checks the signature against the
            // embedded public key.
            if(!rsa.VerifyData(payload,"SHA256",Convert.FromBase64String(envelope.signature)))
                throw new InvalidDataException("The update signature is invalid.");
        }
        Release signed=serializer.Deserialize<Release>(Encoding.UTF8.GetString(payload));
        Version version;
        if(signed.schema!=1||signed.product!=product||!Version.TryParse(signed.version,out version)||version.Revision<0||version.ToString()!=signed.version||signed.size<1||signed.size>InstallerLimit||!IsSha256(signed.sha256))
            throw new InvalidDataException("The signed update does not match this app.");
        signed.ParsedVersion=version;
        // Compares part by part with the running assembly version. An equal or older release
        // yields null.
        return version>current?signed:null;
    }

    private Release LatestRelease()
    {
        return FindRelease(product,Assembly.GetExecutingAssembly().GetName().Version);
    }

    private async Task Install()
    {
        if(active||available==null)return;
        // Busy state is checked before the prompt and again after the download, since a task may
        // start meanwhile.
        if(isBusy())
        {
            MessageBox.Show(window,L("Finish the current task before updating.","Prieš naujindami užbaikite vykdomą užduotį."),window.Text);
            return;
        }
        // Snapshot, so a later check that replaces available cannot change what this install uses.
        Release release=available;
        if(MessageBox.Show(window,L("Download and install version ","Atsisiųsti ir įdiegti versiją ")+DisplayVersion(release.ParsedVersion)+"?",window.Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        active=true;
        // Disabling the button blocks the menu until the download finishes.
        button.Enabled=false;
        button.Text=L("Downloading…","Siunčiama…");
        // Holds the downloaded path so the finally block deletes it unless the installer was
        // launched.
        string installer=null;
        try
        {
            installer=await Task.Run(()=>Download(product,release));
            // Returning inside try still runs finally, which deletes the download.
            if(window.IsDisposed)return;
            if(isBusy())
            {
                MessageBox.Show(window,L("Finish the current task before updating.","Prieš naujindami užbaikite vykdomą užduotį."),window.Text);
                return;
            }
            // Opened with read-only sharing. While this handle is open, no one can write to the
            // file between the hash check and the launch.
            using(FileStream file=new FileStream(installer,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                VerifyInstaller(file,release);
                // The switches are passed to the installer as they are. A null process is treated
                // as a launch failure.
                using(Process process=Process.Start(new ProcessStartInfo(installer,"/SILENT /CLOSEAPPLICATIONS /NORESTART /NORESTARTAPPLICATIONS /DESKTOPUPDATE=1"){UseShellExecute=false}))
                    if(process==null)throw new InvalidOperationException("Windows could not start the installer.");
            }
            // Cleared so the finally block leaves the file for the running installer.
            installer=null;
            window.Close();
        }
        catch(Exception error)
        {
            if(!window.IsDisposed)MessageBox.Show(window,L("The update could not be installed.","Nepavyko įdiegti naujinimo.")+Environment.NewLine+error.Message,window.Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        finally
        {
            // Removes a file that was downloaded but not launched, together with its folder.
            TryDelete(installer);
            active=false;
            if(!window.IsDisposed){button.Enabled=true;SetLabel();}
        }
    }

    internal static string Download(string product,Release release)
    {
        // A GUID in "N" format, 32 hex digits, gives each download its own folder.
        string folder=Path.Combine(Path.GetTempPath(),"DesktopUpdate-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string name=product+"-"+release.version+"-Setup.exe";
        string path=Path.Combine(folder,name);
        try
        {
            using(HttpWebResponse response=Request(Feed+product+"/"+name))
            using(Stream source=response.GetResponseStream())
            using(FileStream destination=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None))
            {
                // ContentLength is -1 when the header is absent. Then only the bounded copy and
                // the verification enforce the size.
                if(response.ContentLength>=0&&response.ContentLength!=release.size)throw new InvalidDataException("The download size differs from the signed release.");
                CopyBounded(source,destination,release.size);
                // Verifies through the same stream that just wrote the file. VerifyInstaller
                // rewinds it first.
                VerifyInstaller(destination,release);
            }
            return path;
        }
        catch
        {
            // On any failure, the partial file and its folder are removed before the error is
            // rethrown.
            TryDelete(path);
            throw;
        }
    }

    private static HttpWebResponse Request(string address)
    {
        // The OR adds TLS 1.2 to the process-wide protocols without removing any already enabled.
        ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(address);
        // Redirects are never followed. Any response other than 200 OK that does come back is
        // rejected below.
        request.AllowAutoRedirect=false;
        // 8 seconds to get a response and 10 seconds for each read or write of the stream.
        request.Timeout=8000;
        request.ReadWriteTimeout=10000;
        // Skips any cached copy so each check sees the current feed.
        request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.BypassCache);
        HttpWebResponse response=(HttpWebResponse)request.GetResponse();
        if(response.StatusCode==HttpStatusCode.OK)return response;
        response.Dispose();
        throw new InvalidDataException("The update server did not return a download.");
    }

    private static void CopyBounded(Stream source,Stream destination,long limit)
    {
        // Reads in 64 KiB chunks.
        byte[] buffer=new byte[64*1024];
        long total=0;
        int read;
        while((read=source.Read(buffer,0,buffer.Length))>0)
        {
            total+=read;
            // Exactly limit bytes are allowed. With a limit of 16384, reads of 16384 and then 1
            // byte bring the total to 16385, which throws before that byte is written.
            if(total>limit)throw new InvalidDataException("The download exceeds its expected size.");
            destination.Write(buffer,0,read);
        }
    }

    private static void VerifyInstaller(Stream installer,Release release)
    {
        // The length check runs first, so a file of the wrong size is rejected without hashing.
        if(installer.Length!=release.size)throw new InvalidDataException("The update is incomplete.");
        installer.Position=0;
        using(SHA256 sha=SHA256.Create())
        {
            StringBuilder digest=new StringBuilder(64);
            // Builds a lower-case hex digest. It is compared case-insensitively, so an upper-case
            // digest in the manifest also matches.
            foreach(byte value in sha.ComputeHash(installer))digest.Append(value.ToString("x2",CultureInfo.InvariantCulture));
            if(!string.Equals(digest.ToString(),release.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The installer did not match its signed SHA-256 digest.");
        }
    }

    private static bool IsSha256(string value)
    {
        // 64 hex characters encode the 32 bytes of a SHA-256 digest. Null or any other length
        // fails.
        if(value==null||value.Length!=64)return false;
        foreach(char digit in value)if(!Uri.IsHexDigit(digit))return false;
        return true;
    }

    /// <summary>
    /// Deletes the file, then its folder. IO and access errors are swallowed, so a failed delete
    /// leaves the file or the folder behind.
    /// </summary>
    private static void TryDelete(string path)
    {
        if(path==null)return;
        try
        {
            File.Delete(path);
            Directory.Delete(Path.GetDirectoryName(path));
        }
        catch(IOException)
        {
        }
        catch(UnauthorizedAccessException)
        {
        }
    }
}
