/*
 * Drives the help menu in a live window: Quick Start's guide and its link that cannot be opened,
 * the About text before activation, and the Lithuanian labels.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class HelpTests
{
    [Fact]
    public void QuickStartShowsTheGuideAndItsLink()
    {
        string guide=null,link=null;
        Ui.Window(()=>false,null,async(window,button,updates)=>
        {
            await Ui.Menu(updates,button,"Quick Start");
            Form dialog=await Ui.Dialog();
            guide=Ui.Text(dialog);
            // The address cannot be opened here, so the test reads the error box that names the
            // link and dismisses it with OK.
            await Ui.Click(dialog,"Full guide");
            link=await Ui.Answer("OK");
            await Ui.Click(dialog,"Close");
        });
        Assert.StartsWith("Quick Start",guide);
        Assert.Contains("1. Export the shooting-day timelines as DRT files in Resolve.",guide);
        Assert.Contains("Could not open this address.\nhttps://downloads.example/takesynch/#quick-start",link);
    }

    [Fact]
    public void AboutShowsVersionLicenceStateAndLinks()
    {
        string about=null;
        Ui.Window(()=>false,null,async(window,button,updates)=>
        {
            await Ui.Menu(updates,button,"About");
            about=await Ui.Answer("Close");
        });
        // No activation file exists under the test data folder, so About reports that activation
        // is required.
        Assert.Contains("TakeSynch 1.0\n\nActivation required",about);
        Assert.Contains("Release notes",about);
        Assert.Contains("Contact support",about);
    }

    [Fact]
    public void LabelsAreLithuanianWhenAsked()
    {
        string label=null,menu=null;
        Ui.Window(()=>false,()=>true,async(window,button,updates)=>
        {
            label=button.Text;
            // Joins the top-level menu texts with | so one assertion checks both their order and
            // their count.
            menu=string.Join("|",Ui.Items(updates,button).Cast<ToolStripItem>().Select(item=>item.Text));
        });
        Assert.Equal("Pagalba",label);
        Assert.Equal("Trumpa instrukcija|Naujinimai|Apie programą",menu);
    }
}
