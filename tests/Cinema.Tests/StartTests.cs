/*
 * Checks the program's state at start and that each navigation button, once connected, selects its
 * page.
 */
using System.Windows.Forms;
using Xunit;

namespace Cinema.Tests
{
    [Collection("App")]
    public class StartTests
    {
        private readonly AppHost app;

        public StartTests(AppHost app)
        {
            this.app = app;
        }

        [Fact]
        public void StartsOnNetworkWithSectionsDisabled()
        {
            // The start state comes as one string: the page shown and each button's Enabled, with
            // only the Wizard button enabled before connecting.
            Assert.Equal("tabSearch buttonRoom=False buttonMaping=False buttonControl=False buttonEQ=False buttonWizard=True", app.StartState);
        }

        [Theory]
        [InlineData("buttonRoom", "tabRoom")]
        [InlineData("buttonMaping", "tabMap")]
        [InlineData("buttonControl", "tabControl")]
        [InlineData("buttonEQ", "tabEqualizer")]
        [InlineData("buttonUpdate", "tabUpdate")]
        [InlineData("buttonConfig", "tabConfig")]
        [InlineData("buttonDebug", "tabDebug")]
        [InlineData("buttonTest", "tabTest")]
        [InlineData("buttonWizard", "tabWizard")]
        [InlineData("buttonNetwork", "tabSearch")]
        public void NavigationButtonSelectsItsPage(string button, string page)
        {
            // Connects first so the connection-only buttons are enabled. StartsWith lets tabMap
            // match whichever mapping tab opens, and WaitFor allows the page to change after the
            // click.
            app.Connect();
            app.Click(button);
            AppHost.WaitFor(() => app.Ui(() => app.Get<TabControl>("tabControl1").SelectedTab.Name).StartsWith(page));
        }
    }
}
