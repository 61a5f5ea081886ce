using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting.Reporting
{
    // What to report, how to describe the night, and what to attach - everything a
    // report is sent with beyond the Fit Log itself.
    internal class ReportChoice
    {
        public int[] EventNumbers;
        public bool Negative;
        public OwReportingDetails Details;
        public OwEquipmentConfiguration Configuration;
        public ReportConditions Conditions;
        public string[] AttachedFiles;
        public string Email;
        public string Station;
        public OwcMyStation StationInfo;
        public bool SubmitToOwc;
        public Action<string> Log;
    }

    // A report's bundle, report and light curve, after the dialogue built them but
    // before sending.
    internal class PreparedReport
    {
        public string ZipPath;
        public OccRepObservation Observation;
        public string UploadName;
        public string LcPath;
        public IotaHubReport HubReport;

        public string Folder
        {
            // Derived from the zip path the way ReportBundle.Create lays it out: ...\Reports\P.zip
            // sits beside the folder ...\Reports\P.
            get { return Path.Combine(Path.GetDirectoryName(ZipPath), Path.GetFileNameWithoutExtension(ZipPath)); }
        }

        // What was sent, each file paired with its name in the upload: a Hub report lists
        // its own files, otherwise the bundle's folder is listed.
        public IEnumerable<KeyValuePair<string, string>> SentFiles()
        {
            // Directory.GetFiles lists the folder's top level only, which is where Create puts
            // every file.
            return HubReport == null
                ? Directory.GetFiles(Folder).Select(f => new KeyValuePair<string, string>(f, Path.GetFileName(f))).AsEnumerable()
                : HubReport.Files.Select(f => new KeyValuePair<string, string>(f.Path, f.UploadName));
        }
    }

    // What the dialogue hands back: whether the report was submitted, and how.
    internal class ReportOutcome
    {
        public bool Submitted;
        public OccRepSubmitResult Result;
        public OccRepObservation Observation;
        // What the observer entered this time, whether or not this report is submitted.
        public OwcMyStation Station;
        public string Region;
        // A refit was asked for from the dialogue.
        public bool RefitRequested;
    }

    // The reporting a person does with one occultation and its events.
    internal class ReportSubmission
    {
        private readonly IWin32Window m_Owner;
        private readonly Bralador.SDK.IBraladorHost3 m_OwcHost;
        private readonly string m_Caption;

        // The processing the light curve carries, handed to the dialogue.
        internal LightCurveProcessing Timing;

        // The messages already shown, so they are not shown again.
        internal readonly List<string> AcknowledgedBefore = new List<string>();

        internal ReportSubmission(IWin32Window owner, Bralador.SDK.IBraladorHost3 owcHost, string caption)
        {
            m_Owner = owner;
            m_OwcHost = owcHost;
            m_Caption = caption;
        }

        // The setup reporting needs, missing or blank: a host that cannot reach
        // OccultWatcher Cloud, an empty key.
        internal static List<string> FindMissingSetup(Bralador.SDK.IBraladorHost3 owcHost)
        {
            var missing = new List<string>();
            if (owcHost == null)
                missing.Add("This version of Bralador can't reach OccultWatcher Cloud.");
            else if (string.IsNullOrWhiteSpace(owcHost.OwcApiKey))
                missing.Add("Your OWC API key, in Bralador's settings (Analysis and Reporting page).");
            return missing;
        }

        // Says what is missing, and opens Bralador's settings when the key is what is missing.
        // True when the setup is now there, so reporting can carry on without a second try.
        internal bool EnsureSetup()
        {
            var missing = FindMissingSetup(m_OwcHost);
            if (missing.Count == 0) return true;

            // Settings are opened only when there is a host and its key is blank. With no host,
            // the message is all that can be given.
            bool opensSettings = m_OwcHost != null && string.IsNullOrWhiteSpace(m_OwcHost.OwcApiKey);
            string message = "Before a report can be submitted, TOTA needs:\r\n\r\n"
                + string.Join("\r\n", missing.Select(m => "- " + m));
            if (opensSettings)
                message += "\r\n\r\nBralador's settings will open on the Analysis and Reporting page, where you can enter your API key.";
            MessageBox.Show(m_Owner, message, m_Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (opensSettings)
                m_OwcHost.ShowTotaSettings();
            // Checked again after the settings, so a key entered there lets reporting carry on at
            // once.
            return FindMissingSetup(m_OwcHost).Count == 0;
        }

        // Whether submitted files are to be kept locally as well; false when the host does
        // not offer the setting.
        private bool SaveSubmittedFiles()
        {
            // A host without the setting can throw here. Any exception counts as no and is traced.
            try { return m_OwcHost != null && m_OwcHost.TotaSaveSubmittedFiles; }
            catch (Exception ex) { Trace.WriteLine("TOTA: Save submitted report files locally not available in this Bralador - " + ex.Message); return false; }
        }

        internal ReportOutcome Submit(ReportedOccultation occultation, IList<ReportedEvent> events,
            Func<IWin32Window, ReportedOccultationChange> changeEvent, TotaReport previousReport,
            Func<ReportChoice, OccRepObservation> observationFor, Func<ReportChoice, PreparedReport> prepare,
            OccRepClient client, Func<string, OwcMyStation[]> lookUpMyStations, Func<OwcObservationReport, string> reportToOwc)
        {
            // The dialogue is disposed once its results have been copied into the outcome below.
            using (var wizard = new frmSubmitReport(occultation, events, previousReport, Timing))
            {
                wizard.ChangeEvent = changeEvent;
                wizard.ObservationFor = observationFor;
                wizard.Prepare = prepare;
                wizard.Client = client;
                // Null when the host offers no IOTA Hub.
                wizard.IotaHub = IotaHubSession.For(m_OwcHost);
                wizard.SaveSubmittedFiles = SaveSubmittedFiles;
                wizard.LookUpMyStations = lookUpMyStations;
                wizard.ReportToOwc = reportToOwc;
                wizard.AcknowledgedBefore = AcknowledgedBefore;
                DialogResult result = wizard.ShowDialog(m_Owner);
                return new ReportOutcome
                {
                    RefitRequested = wizard.RefitRequested,
                    Submitted = result == DialogResult.OK && wizard.SubmitResult != null
                        && wizard.SubmitResult.Outcome == OccRepOutcome.Accepted,
                    Result = wizard.SubmitResult,
                    Observation = wizard.SubmittedObservation,
                    Station = wizard.SubmittedStation,
                    Region = wizard.SubmittedRegion
                };
            }
        }
    }

    // IOTA Hub's client, with its sign-in and its key renewal wired up, derived from the
    // host's own connection settings.
    internal class IotaHubSession
    {
        private readonly Bralador.SDK.IBraladorHost3 m_Host;

        internal IotaHubSession(Bralador.SDK.IBraladorHost3 host)
        {
            m_Host = host;
        }

        // Null when the host has no IOTA Hub endpoint, or cannot give one.
        internal static IotaHubSession For(Bralador.SDK.IBraladorHost3 host)
        {
            if (host == null) return null;
            // Reading the endpoint can throw on a host that lacks it, and that is treated as no
            // Hub.
            try { return string.IsNullOrWhiteSpace(host.IotaHubUrl) ? null : new IotaHubSession(host); }
            catch (Exception ex) { Trace.WriteLine("TOTA: IOTA Hub not available in this Bralador - " + ex.Message); return null; }
        }

        internal bool HasKey
        {
            get { return !string.IsNullOrWhiteSpace(m_Host.IotaHubApiKey); }
        }

        // For checking progress: uses the key as it is and never starts a sign-in.
        internal IotaHubClient CheckingClient()
        {
            return new IotaHubClient(m_Host.IotaHubUrl, m_Host.IotaHubApiKey);
        }

        // For submitting: the key, fetching one if there is none yet, with the key renewed
        // when needed. Null means getting a key came to nothing - the reason is in the
        // progress lines.
        internal IotaHubClient SendingClient(Func<bool> cancelled, Action<string> progress)
        {
            // A renewal reuses the same cancellation and progress as the first fetch, so it
            // reports and can be cancelled the same way.
            var client = new IotaHubClient(m_Host.IotaHubUrl, m_Host.IotaHubApiKey) { RenewKey = () => GetKey(cancelled, progress) };
            if (string.IsNullOrWhiteSpace(client.ApiKey))
            {
                client.ApiKey = GetKey(cancelled, progress);
                // A null or empty key after the fetch means none was obtained, so no client is
                // returned.
                if (string.IsNullOrEmpty(client.ApiKey)) return null;
            }
            return client;
        }

        private string GetKey(Func<bool> cancelled, Action<string> progress)
        {
            // The endpoint is read once so that the key is stored with the endpoint it was
            // obtained from.
            string endpoint = m_Host.IotaHubUrl;
            // The client has no key yet. Connect uses the OWC API key to obtain one, and the
            // callback opens the browser sign-in when no account matched.
            IotaHubKey key = new IotaHubClient(endpoint, null).Connect(m_Host.OwcApiKey,
                signIn =>
                {
                    progress("No IOTA Hub account matched your OWC account: sign in to IOTA Hub in your browser and approve Bralador.");
                    // The verification location comes from the service, so it is only opened
                    // when it is a web address.
                    if (IotaHubClient.IsWebUrl(signIn.VerificationUrl))
                    {
                        // Where no browser opens (Mono without one), the address is told instead, as OpenLink does.
                        try { Process.Start(signIn.VerificationUrl); }
                        catch (Exception ex) { progress(string.Format("{0} could not be opened: {1}", signIn.VerificationUrl, ex.Message)); }
                    }
                },
                cancelled, progress, false);
            // A null key stores nothing, so the host's key is left as it was.
            if (key == null) return null;
            m_Host.SetIotaHubApiKey(key.ApiKey, key.KeyId, key.ExpiresAt,
                key.Account != null ? key.Account.Email : null,
                key.Account != null ? key.Account.DisplayName : null, endpoint);
            // The account and its email are optional. Without them the line ends at "Connected to
            // IOTA Hub."
            progress("Connected to IOTA Hub" + (key.Account != null && !string.IsNullOrEmpty(key.Account.Email) ? " as " + key.Account.Email : string.Empty) + ".");
            return key.ApiKey;
        }
    }
}
