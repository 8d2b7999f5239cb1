/*
 * Checks the form's state right after loading: default baud rate and hemispheres are selected, and
 * every button that needs a link starts disabled.
 */
using System.Windows.Forms;
using Xunit;

namespace _1000系列主机设置软件.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadedFormSelectsDefaultsAndDisablesWhatNeedsALink()
        {
            using (var rig = new Rig())
            {
                Assert.Equal("9600", rig.Text("cBBaud"));
                Assert.Equal("N", rig.Text("cBLatD"));
                Assert.Equal("E", rig.Text("cBLonD"));
                foreach (var b in new[] { "btnSetSerNum", "btnSetNetPara", "btnSetLocat", "btnSetTime", "btnNetBrk", "btnComBrk" })
                    Assert.False(rig.Get<Button>(b).Enabled, b);
            }
        }
    }
}
