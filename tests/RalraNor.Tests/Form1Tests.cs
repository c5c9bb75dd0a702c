/*
 * Checks Form1's visible behaviour against a live gateway and against a missing one, using the
 * Window helpers to run each test on the shared UI thread and to read or set the form's private
 * controls and fields. The gateway tests share one Services fixture and query the gateway
 * directly, so each assertion compares the window with what the gateway currently reports. Each
 * action is followed by pumping until Refresh is enabled again.
 */
using System.Windows.Forms;
using Xunit;
using static RalraNor.Tests.Window;

namespace RalraNor.Tests
{
    /// <summary>
    /// Because the Services fixture lives for the whole class, the pairing code carries over
    /// between tests, so no test assumes a fresh code and each reads the current one first.
    /// </summary>
    public class Form1Tests : IClassFixture<Services>
    {
        private readonly Services _services;

        public Form1Tests(Services services) => _services = services;

        [Fact]
        public void OpeningShowsTheGatewayAndItsCurrentCode() => Run(form =>
        {
            Assert.Equal("Gateway is running", Text(form, "gatewayStatusLabel"));
            Assert.Equal("Remote access is not activated.", Text(form, "remoteStatusLabel"));
            Assert.Matches("^[0-9]{6}$", Text(form, "codeLabel"));
            Assert.Equal(_services.CurrentCode(), Text(form, "codeLabel"));
            Assert.StartsWith("Code valid until: ", Text(form, "expiresLabel"));
            Assert.True(Get<Button>(form, "copyButton").Enabled);
            Assert.True(Get<Button>(form, "newCodeButton").Enabled);
        });

        [Fact]
        public void RefreshShowsACodeChangedBehindTheWindow() => Run(form =>
        {
            var old = Text(form, "codeLabel");
            // Renewing through the gateway's HTTP endpoint bypasses the window, so the label still
            // shows the old code until Refresh is clicked.
            var changed = _services.NewCode();
            Click(form, "refreshButton");
            Assert.NotEqual(old, Text(form, "codeLabel"));
            Assert.Equal(changed, Text(form, "codeLabel"));
        });

        [Fact]
        public void NewCodeShowsTheGatewaysNewCode() => Run(form =>
        {
            var old = Text(form, "codeLabel");
            Click(form, "newCodeButton");
            Assert.NotEqual(old, Text(form, "codeLabel"));
            Assert.Equal(_services.CurrentCode(), Text(form, "codeLabel"));
        });

        [Fact]
        public void CopyCodePutsTheShownCodeOnTheClipboard() => Run(form =>
        {
            Click(form, "copyButton");
            Assert.Equal(Text(form, "codeLabel"), Clipboard.GetText());
        });

        [Fact]
        public void ActivateAsksForACodeThenShowsTheProvisioningRefusal() => Run(form =>
        {
            Click(form, "activateButton");
            Assert.Equal("Enter your Activation Code.", Text(form, "remoteStatusLabel"));

            // The provisioning service refuses this code; the entry must stay in the text box and
            // Activate must stay enabled so the user can retry.
            Get<TextBox>(form, "activationCodeTextBox").Text = "MM-AAAA-BBBB-CCCC-DDDD";
            Click(form, "activateButton");
            Assert.Equal("This Activation Code was not accepted.", Text(form, "remoteStatusLabel"));
            Assert.Equal("MM-AAAA-BBBB-CCCC-DDDD", Text(form, "activationCodeTextBox"));
            Assert.True(Get<Button>(form, "activateButton").Enabled);
        });

        [Fact]
        public void AnExpiredCodeIsRenewedWithoutAClick() => Run(form =>
        {
            var old = Text(form, "codeLabel");
            // An expiry one second in the past, with the timer shortened to 100 ms, lets the
            // renewal be awaited within a few pump cycles.
            Set(form, "_pairingExpiresAt", DateTimeOffset.Now.AddSeconds(-1));
            Get<System.Windows.Forms.Timer>(form, "_pairingExpiryTimer").Interval = 100;
            // Waiting on Refresh as well as the label ensures the renewal has fully finished
            // before the code is compared with the gateway's.
            WaitFor(() => Text(form, "codeLabel") != old && Get<Button>(form, "refreshButton").Enabled);
            Assert.NotEqual(old, Text(form, "codeLabel"));
            Assert.Equal(_services.CurrentCode(), Text(form, "codeLabel"));
        });
    }

    /// <summary>
    /// No Services fixture is taken here, so nothing is expected to listen on the gateway port.
    /// </summary>
    public class Form1WithoutGatewayTests
    {
        [Fact]
        public void TheWindowSaysTheGatewayIsMissingAndRenewsNothing() => Run(form =>
        {
            Assert.Equal("Gateway service is not available.", Text(form, "gatewayStatusLabel"));
            Assert.Equal("Start the RenleRix Gateway service and try again.", Text(form, "remoteStatusLabel"));
            Assert.True(Get<Button>(form, "refreshButton").Enabled);
            Assert.False(Get<Button>(form, "activateButton").Enabled);

            // The "------" placeholder must not start a renewal, however old the stored expiry.
            Set(form, "_pairingExpiresAt", DateTimeOffset.MinValue);
            Get<System.Windows.Forms.Timer>(form, "_pairingExpiryTimer").Interval = 100;
            // The condition is never true, so this simply pumps messages for one second, giving
            // the 100 ms timer about ten chances to fire.
            WaitFor(() => false, 1);
            Assert.Equal("Gateway service is not available.", Text(form, "gatewayStatusLabel"));
        });
    }
}
