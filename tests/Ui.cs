/*
 * Points data and the update feed at fresh locations through environment variables, and runs a
 * start action while an async script drives the same UI thread. It polls, reads and clicks
 * controls, and reaches private DesktopUpdates fields by reflection. Parallel test runs are off,
 * and the tests share these variables, the feed port and Application.OpenForms.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly:CollectionBehavior(DisableTestParallelization=true)]

internal static class Ui
{
    public static readonly string DataHome=Path.Combine(Path.GetTempPath(),"TakeSynch.Tests-"+Guid.NewGuid().ToString("N"));
    public static readonly string Feed;

    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",DataHome);
        // Port 0 lets the system pick a free loopback port; stopping the probe at once leaves that
        // port for UpdateServer or a test listener on Feed.
        TcpListener probe=new TcpListener(IPAddress.Loopback,0);
        probe.Start();
        Feed="http://127.0.0.1:"+((IPEndPoint)probe.LocalEndpoint).Port+"/updates/";
        probe.Stop();
        Environment.SetEnvironmentVariable("DESKTOP_UPDATE_FEED",Feed);
    }

    public static void Drive(Action start,Func<Task> script)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        ExceptionDispatchInfo failure=null;
        // Because the script is only posted, it starts once start pumps messages. If it throws, it
        // closes every open form in reverse OpenForms order so the loop ends, and the error is
        // rethrown after start returns.
        SynchronizationContext.Current.Post(async state=>
        {
            try{await script();}
            catch(Exception error)
            {
                failure=ExceptionDispatchInfo.Capture(error);
                foreach(Form form in Application.OpenForms.Cast<Form>().Reverse().ToArray())form.Close();
            }
        },null);
        start();
        failure?.Throw();
    }

    public static void Window(Func<bool> isBusy,Func<bool> lithuanian,Func<Form,Button,DesktopUpdates,Task> script)
    {
        Form window=new Form{Text="TakeSynch"};
        Button button=new Button{Width=200};
        window.Controls.Add(button);
        DesktopUpdates updates=new DesktopUpdates(window,button,"takesynch",isBusy,Activation.IsActive,lithuanian);
        bool shown=false;
        window.Shown+=(sender,args)=>shown=true;
        Drive(()=>Application.Run(window),async()=>
        {
            // Waits for Shown and for the private active field to read false, so ShownLabel sees
            // the label already set from the served version.
            await Until(()=>shown&&!(bool)typeof(DesktopUpdates).GetField("active",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(updates));
            await script(window,button,updates);
            if(!window.IsDisposed)window.Close();
        });
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms and throws once wait reaches 20050, after 401 delays of 50 ms, which
        // is about 20 seconds.
        for(int wait=0;!condition();wait+=50)
        {
            if(wait>20000)throw new TimeoutException("The window did not reach the expected state.");
            await Task.Delay(50);
        }
    }

    public static async Task<Form> Dialog()
    {
        Form dialog=null;
        await Until(()=>(dialog=Application.OpenForms.Cast<Form>().LastOrDefault(form=>form.Modal&&form.Visible))!=null);
        return dialog;
    }

    public static async Task<string> Answer(string choice)
    {
        Form dialog=await Dialog();
        string text=Text(dialog);
        await Click(dialog,choice);
        return text;
    }

    public static string Text(Control control)
    {
        // msgbox_text counts only where the control's type declares it. Children follow
        // recursively, so a form A holding button B gives A, two newlines, B, newline.
        string message=control.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance)?.GetValue(control) as string;
        return control.Text+"\n"+message+string.Concat(control.Controls.Cast<Control>().Select(child=>"\n"+Text(child)));
    }

    public static async Task Click(Control parent,string text)
    {
        Button button=Find(parent,text);
        Assert.NotNull(button);
        // Posting lets a click that opens a modal dialog run that dialog's message loop, where
        // this script keeps running; a direct PerformClick would not return until the dialog
        // closed.
        SynchronizationContext.Current.Post(state=>button.PerformClick(),null);
        await Task.Delay(100);
    }

    private static Button Find(Control parent,string text)
    {
        // A direct child button wins over deeper ones; otherwise the children are searched depth
        // first, in order.
        return parent.Controls.OfType<Button>().FirstOrDefault(button=>button.Text==text)??parent.Controls.Cast<Control>().Select(child=>Find(child,text)).FirstOrDefault(button=>button!=null);
    }

    public static ToolStripItemCollection Items(DesktopUpdates updates,Button button)
    {
        button.PerformClick();
        return ((ContextMenuStrip)typeof(DesktopUpdates).GetField("help",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(updates)).Items;
    }

    public static async Task Menu(DesktopUpdates updates,Button button,params string[] path)
    {
        ToolStripItemCollection items=Items(updates,button);
        ToolStripItem item=null;
        foreach(string text in path)
        {
            item=items.Cast<ToolStripItem>().Single(candidate=>candidate.Text==text);
            items=(item as ToolStripMenuItem)?.DropDownItems;
        }
        SynchronizationContext.Current.Post(state=>item.PerformClick(),null);
        await Task.Delay(100);
    }
}
