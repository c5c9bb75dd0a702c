/*
 * Runs a small window that reports on a service on the local loopback address and drives it over
 * HTTP: it reads the status of remote access and of the current pairing code, posts activation
 * codes, and asks for fresh pairing codes. Work starts when the form is first shown, and the
 * Refresh button repeats that load. Every request goes through the one HttpClient. Each handler
 * disables the buttons it could retrigger while its call is pending and re-enables them in
 * finally. A 30-second timer compares the clock with the expiry stored by ShowPairing and asks for
 * a replacement once a displayed code has lapsed.
 */
using System.Net.Http.Json;
using System.Windows.Forms;

namespace RalraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Relative paths in every call below resolve against this base address. The 150-second
        /// timeout is how long a stalled request can keep buttons disabled before the resulting
        /// exception reaches a catch block.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient
        {
            BaseAddress = new Uri("http://127.0.0.1:45892"),
            Timeout = TimeSpan.FromSeconds(150)
        };

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler can touch controls
        /// directly. The 30000 ms interval means an expired code is noticed within about 30
        /// seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _pairingExpiryTimer = new System.Windows.Forms.Timer
        {
            Interval = 30000
        };

        /// <summary>
        /// Expiry of the code on screen. It starts at MaxValue so timer ticks do nothing until
        /// ShowPairing stores a real expiry.
        /// </summary>
        private DateTimeOffset _pairingExpiresAt = DateTimeOffset.MaxValue;
        /// <summary>
        /// Set while a timer-driven renewal is awaiting the service. The await hands the UI thread
        /// back, so without this flag a later tick could start a second request.
        /// </summary>
        private bool _renewingPairing;
        private const string ActivationLabelDefault = "Activation Code";
        private const string ActivationLabelRenew = "Activation Code (paste a new one after buying ULTIMATE again)";

        public Form1()
        {
            // InitializeComponent sets a default size and caption, so the assignments below must
            // stay after it to take effect.
            InitializeComponent();

            this.Text = "RenleRix Gateway";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new System.Drawing.Size(520, 465);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;

            // Controls must exist before the handlers below and the first status load use them.
            BuildInterface();

            // Loading on Shown lets the window appear before the HTTP calls finish.
            this.Shown += async (_, _) => await LoadGatewayStatusAsync();
            _pairingExpiryTimer.Tick += async (_, _) => await RenewPairingIfExpiredAsync();
            _pairingExpiryTimer.Start();
        }

        private void BuildInterface()
        {
            var titleLabel = new Label
            {
                Text = "RenleRix Gateway",
                Font = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold),
                AutoSize = true,
                Location = new System.Drawing.Point(25, 20)
            };

            gatewayStatusLabel = new Label
            {
                Text = "Checking Gateway...",
                AutoSize = true,
                Location = new System.Drawing.Point(28, 62)
            };

            var remoteTitleLabel = new Label
            {
                Text = "Remote Access",
                Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold),
                AutoSize = true,
                Location = new System.Drawing.Point(28, 100)
            };

            // A fixed maximum width with a zero maximum height makes the label wrap long messages,
            // such as those returned by the service, and grow downward.
            remoteStatusLabel = new Label
            {
                Text = "Checking remote access...",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(455, 0),
                Location = new System.Drawing.Point(28, 130)
            };

            activationLabel = new Label
            {
                Text = ActivationLabelDefault,
                AutoSize = true,
                Location = new System.Drawing.Point(28, 165)
            };

            // Upper casing converts letters as they are entered, so the code sent for activation
            // is in upper case.
            activationCodeTextBox = new TextBox
            {
                Size = new System.Drawing.Size(300, 27),
                Location = new System.Drawing.Point(28, 188),
                CharacterCasing = CharacterCasing.Upper,
            };

            // Stays disabled until a status load reports remote access as either active or
            // inactive.
            activateButton = new Button
            {
                Text = "Activate Gateway",
                Size = new System.Drawing.Size(145, 29),
                Location = new System.Drawing.Point(340, 187),
                Enabled = false
            };
            activateButton.Click += async (_, _) => await ActivateRemoteAccessAsync();

            var remoteDivider = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                AutoSize = false,
                Size = new System.Drawing.Size(457, 2),
                Location = new System.Drawing.Point(28, 235)
            };

            var appPairingTitle = new Label
            {
                Text = "App Pairing",
                Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold),
                AutoSize = true,
                Location = new System.Drawing.Point(28, 255)
            };

            var instructionLabel = new Label
            {
                Text = "Use this code to pair the RenleRix app with this Gateway.",
                AutoSize = true,
                Location = new System.Drawing.Point(28, 285)
            };

            codeLabel = new Label
            {
                Text = "------",
                Font = new System.Drawing.Font("Segoe UI", 26, System.Drawing.FontStyle.Bold),
                AutoSize = true,
                Location = new System.Drawing.Point(25, 310)
            };

            expiresLabel = new Label
            {
                Text = "",
                AutoSize = true,
                Location = new System.Drawing.Point(28, 365)
            };

            copyButton = new Button
            {
                Text = "Copy Code",
                Size = new System.Drawing.Size(110, 35),
                Location = new System.Drawing.Point(28, 405),
                Enabled = false
            };

            copyButton.Click += (_, _) =>
            {
                // Uses the same six-character length test as GenerateNewPairingCodeAsync. The
                // button itself is enabled only by ShowPairing.
                if (codeLabel.Text.Length == 6)
                {
                    Clipboard.SetText(codeLabel.Text);
                }
            };

            refreshButton = new Button
            {
                Text = "Refresh",
                Size = new System.Drawing.Size(110, 35),
                Location = new System.Drawing.Point(150, 405)
            };

            refreshButton.Click += async (_, _) => await LoadGatewayStatusAsync();

            newCodeButton = new Button
            {
                Text = "New Code",
                Size = new System.Drawing.Size(110, 35),
                Location = new System.Drawing.Point(272, 405),
                Enabled = false
            };

            newCodeButton.Click += async (_, _) => await GenerateNewPairingCodeAsync();

            Controls.Add(titleLabel);
            Controls.Add(gatewayStatusLabel);
            Controls.Add(remoteTitleLabel);
            Controls.Add(remoteStatusLabel);
            Controls.Add(activationLabel);
            Controls.Add(activationCodeTextBox);
            Controls.Add(activateButton);
            Controls.Add(remoteDivider);
            Controls.Add(appPairingTitle);
            Controls.Add(instructionLabel);
            Controls.Add(codeLabel);
            Controls.Add(expiresLabel);
            Controls.Add(copyButton);
            Controls.Add(refreshButton);
            Controls.Add(newCodeButton);
        }

        /// <summary>
        /// Resets every display field and disables the action buttons, then fetches pairing and
        /// remote-access status together. A failure in either request falls to the catch, which
        /// reports the service as unavailable.
        /// </summary>
        private async Task LoadGatewayStatusAsync()
        {
            gatewayStatusLabel.Text = "Checking Gateway...";
            remoteStatusLabel.Text = "Checking remote access...";
            codeLabel.Text = "------";
            expiresLabel.Text = "";
            copyButton.Enabled = false;
            refreshButton.Enabled = false;
            newCodeButton.Enabled = false;
            activateButton.Enabled = false;

            try
            {
                // Both requests start before either is awaited, so they run concurrently.
                // GetFromJsonAsync throws on a non-success status, which also ends in the catch.
                var pairingTask = _httpClient.GetFromJsonAsync<PairingResponse>("/api/local/pairing");
                var remoteTask = _httpClient.GetFromJsonAsync<RemoteAccessResponse>("/api/local/remote-access");

                // WhenAll throws if either task faults. Awaiting the tasks again afterwards only
                // reads their completed results.
                await Task.WhenAll(pairingTask, remoteTask);

                var pairing = await pairingTask;
                var remoteAccess = await remoteTask;

                gatewayStatusLabel.Text = "Gateway is running";

                // A null body or a missing Active flag counts as inactive.
                if (remoteAccess?.Active == true)
                {
                    ShowRemoteAccessActive();
                }
                else
                {
                    ShowRemoteAccessInactive();
                }

                // An absent or blank code leaves New Code disabled. The early return still runs
                // finally, so Refresh comes back.
                if (pairing == null || string.IsNullOrWhiteSpace(pairing.Code))
                {
                    codeLabel.Text = "------";
                    expiresLabel.Text = "Gateway is running, but no pairing code is available.";
                    return;
                }

                ShowPairing(pairing);
                newCodeButton.Enabled = true;

                // DateTimeOffset compares instants in UTC, so an expiry sent with a different
                // offset still compares correctly. A code that has already lapsed is replaced at
                // once instead of waiting for the next timer tick.
                if (DateTimeOffset.Now >= pairing.ExpiresAtLocal)
                {
                    await GenerateNewPairingCodeAsync();
                }
            }
            catch
            {
                gatewayStatusLabel.Text = "Gateway service is not available.";
                remoteStatusLabel.Text = "Start the RenleRix Gateway service and try again.";
                codeLabel.Text = "------";
                expiresLabel.Text = "";
                // The text box stays disabled until a later successful load calls
                // ShowRemoteAccessActive or ShowRemoteAccessInactive.
                activationCodeTextBox.Enabled = false;
                activateButton.Enabled = false;
            }
            finally
            {
                refreshButton.Enabled = true;
            }
        }

        /// <summary>
        /// Sends the typed code and, on success, switches the remote section to its active state.
        /// On failure the inputs are re-enabled so the user can retry.
        /// </summary>
        private async Task ActivateRemoteAccessAsync()
        {
            // An input made only of spaces becomes empty after trimming and is rejected below.
            var code = activationCodeTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                remoteStatusLabel.Text = "Enter your Activation Code.";
                activationCodeTextBox.Focus();
                return;
            }

            remoteStatusLabel.Text = "Activating remote access...";
            activationCodeTextBox.Enabled = false;
            activateButton.Enabled = false;
            refreshButton.Enabled = false;

            try
            {
                using var response = await _httpClient.PostAsJsonAsync(
                    "/api/local/remote-access/activate",
                    new { activationCode = code });

                // The body is read even when the status is an error, so a message from the service
                // can be shown. A body that cannot be parsed as JSON throws and is reported by the
                // catch instead.
                var result = await response.Content.ReadFromJsonAsync<ActivationResponse>();

                // Both a success status and Activated true are required. For example, a 200 reply
                // with Activated false is still treated as a failure.
                if (!response.IsSuccessStatusCode || result?.Activated != true)
                {
                    // Falls back to a generic message when the reply has no Message.
                    remoteStatusLabel.Text = result?.Message
                        ?? "Unable to activate remote access.";
                    activationCodeTextBox.Enabled = true;
                    activateButton.Enabled = true;
                    return;
                }

                // ShowRemoteAccessActive re-enables the text box and button, so another code can
                // be entered later.
                activationCodeTextBox.Clear();
                ShowRemoteAccessActive();
            }
            catch
            {
                remoteStatusLabel.Text = "Unable to contact the RenleRix Gateway service.";
                activationCodeTextBox.Enabled = true;
                activateButton.Enabled = true;
            }
            finally
            {
                refreshButton.Enabled = true;
            }
        }

        /// <summary>
        /// Asks the service to replace the pairing code and shows the result. It is called by the
        /// New Code button, by LoadGatewayStatusAsync when the loaded code has lapsed, and by the
        /// expiry timer.
        /// </summary>
        private async Task GenerateNewPairingCodeAsync()
        {
            gatewayStatusLabel.Text = "Generating new pairing code...";
            copyButton.Enabled = false;
            refreshButton.Enabled = false;
            newCodeButton.Enabled = false;

            try
            {
                // The refresh endpoint is posted with no body. EnsureSuccessStatusCode turns an
                // error status into an exception handled below.
                using var response = await _httpClient.PostAsync("/api/local/pairing/refresh", null);

                response.EnsureSuccessStatusCode();

                var pairing = await response.Content.ReadFromJsonAsync<PairingResponse>();

                // When no code comes back, the previous code and its expiry stay on screen, but
                // Copy remains disabled from the start of this method.
                if (pairing == null || string.IsNullOrWhiteSpace(pairing.Code))
                {
                    gatewayStatusLabel.Text = "Gateway did not return a new pairing code.";
                    return;
                }

                gatewayStatusLabel.Text = "Gateway is running";
                ShowPairing(pairing);
            }
            catch
            {
                gatewayStatusLabel.Text = "Unable to generate a new pairing code.";
                codeLabel.Text = "------";
                expiresLabel.Text = "Check that the RenleRix Gateway service is running.";
            }
            finally
            {
                refreshButton.Enabled = true;
                // The placeholder "------" also has six characters, so after a failure New Code is
                // enabled again for a retry.
                newCodeButton.Enabled = codeLabel.Text.Length == 6;
            }
        }

        /// <summary>
        /// Runs on each timer tick. It does nothing while a renewal is pending, while no six-digit
        /// code is displayed, or before the stored expiry.
        /// </summary>
        private async Task RenewPairingIfExpiredAsync()
        {
            if (
                _renewingPairing
                || codeLabel.Text.Length != 6
                || !codeLabel.Text.All(char.IsDigit)
                || DateTimeOffset.Now < _pairingExpiresAt
            )
            {
                return;
            }

            _renewingPairing = true;

            try
            {
                await GenerateNewPairingCodeAsync();
            }
            finally
            {
                // Cleared in finally so the flag is reset however the call ends.
                _renewingPairing = false;
            }
        }

        /// <summary>
        /// The label switches to the renewal text and the box is emptied. Input stays enabled so a
        /// further activation code can still be submitted.
        /// </summary>
        private void ShowRemoteAccessActive()
        {
            remoteStatusLabel.Text = "Remote access: Active";
            activationLabel.Text = ActivationLabelRenew;
            activationCodeTextBox.Text = "";
            activationCodeTextBox.Enabled = true;
            activateButton.Enabled = true;
        }

        /// <summary>
        /// Unlike the active state, any text already typed in the box is left in place.
        /// </summary>
        private void ShowRemoteAccessInactive()
        {
            remoteStatusLabel.Text = "Remote access is not activated.";
            activationLabel.Text = ActivationLabelDefault;
            activationCodeTextBox.Enabled = true;
            activateButton.Enabled = true;
        }

        /// <summary>
        /// Stores the expiry the timer compares against. This is the only place that enables Copy.
        /// </summary>
        private void ShowPairing(PairingResponse pairing)
        {
            gatewayStatusLabel.Text = "Gateway is running";
            codeLabel.Text = pairing.Code;
            // The format prints the value's own clock time in 24-hour form, without converting it
            // to the machine's time zone.
            expiresLabel.Text = $"Code valid until: {pairing.ExpiresAtLocal:yyyy-MM-dd HH:mm:ss}";
            _pairingExpiresAt = pairing.ExpiresAtLocal;
            copyButton.Enabled = true;
        }

        /// <summary>
        /// Bound through System.Net.Http.Json, whose web defaults match JSON property names
        /// case-insensitively. Fields absent from the reply keep these defaults, and only Active is
        /// read by this form.
        /// </summary>
        private sealed class RemoteAccessResponse
        {
            public bool Active { get; set; }
            public string GatewayId { get; set; } = "";
            public string? RemoteHostname { get; set; }
            public string? RemoteBaseUrl { get; set; }
        }

        private sealed class PairingResponse
        {
            /// <summary>
            /// A reply without a code leaves Code empty, which both callers treat as no code being
            /// available.
            /// </summary>
            public string Code { get; set; } = "";
            public DateTimeOffset ExpiresAtLocal { get; set; }
            public bool SingleUse { get; set; }
        }

        /// <summary>
        /// Only Activated and Message are read by this form.
        /// </summary>
        private sealed class ActivationResponse
        {
            public bool Activated { get; set; }
            public string? GatewayId { get; set; }
            public string? RemoteHostname { get; set; }
            public string? RemoteBaseUrl { get; set; }
            public bool Created { get; set; }
            public string? Message { get; set; }
        }
    }
}
