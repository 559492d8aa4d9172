/*
 * Builds the online help URL for a help topic and a product version by filling a per-topic
 * template with the version's major and minor numbers.
 */
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using System.Collections.Generic;

namespace ValdaTec.Concrete.WebComms;

public class WebHelpDocUrlCreator : ICreateWebHelpDocsUrls
{
    /// <summary>
    /// Oldest version with its own help pages; any version at or below it is moved to this one and
    /// sent to the general page.
    /// </summary>
    private readonly SelmeRioVersion minimumGarsaviaHelpVersion = new SelmeRioVersion("3.0.0.0");
    /// <summary>
    /// {0} takes the major number and {1} the minor number. This template also serves as the
    /// fallback for topics missing from the table below.
    /// </summary>
    private const string DefaultWebHelpUrlTemplate = "https://www.garsavia.com/docs-active-directory-{0}-{1}";

    /// <summary>
    /// Per-topic templates for the policies, settings, setup and test pages; most of them point at
    /// a section anchor on that page.
    /// </summary>
    private readonly Dictionary<WebHelpDocsType, string> webHelpUrlTemplates = new Dictionary<WebHelpDocsType, string>()
    {
        { WebHelpDocsType.General, DefaultWebHelpUrlTemplate },
        { WebHelpDocsType.MonitoredEntities, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-policies/#monitored-entities"},
        { WebHelpDocsType.PasswordChanges, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-policies/#password-changes"},
        { WebHelpDocsType.PasswordMonitoring, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-policies/#password-monitoring"},
        { WebHelpDocsType.CredentialsMonitoring, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-policies/#credentials-monitoring"},
        { WebHelpDocsType.PasswordPolicies, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-policies/#password-policies"},
        { WebHelpDocsType.NetworkSettings, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-settings/#network-settings"},
        { WebHelpDocsType.CustomDictionary, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-settings/#custom-dictionary"},
        { WebHelpDocsType.AdminNotifications, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-settings/#admin-notifications"},
        { WebHelpDocsType.ClientSettings, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-settings/#client-settings"},
        { WebHelpDocsType.OtherSettings, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-settings/#other-settings"},
        { WebHelpDocsType.EmailServerSettings, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-settings/#email-server-settings"},
        { WebHelpDocsType.TestPage, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-test-page"},
        { WebHelpDocsType.NetworkSettingsSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-network-settings"},
        { WebHelpDocsType.LicenseSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-license"},
        { WebHelpDocsType.MonitoredEntitiesSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-monitored-entities"},
        { WebHelpDocsType.NistComplianceSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-nist-compliance"},
        { WebHelpDocsType.CustomDictionarySetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-custom-dictionary"},
        { WebHelpDocsType.PasswordChangesSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-password-changes"},
        { WebHelpDocsType.PasswordMonitoringSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-password-monitoring"},
        { WebHelpDocsType.CredentialsMonitoringSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-credentials-monitoring"},
        { WebHelpDocsType.PasswordPoliciesSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-password-policies"},
        { WebHelpDocsType.AdminNotificationsSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-admin-notifications"},
        { WebHelpDocsType.TestPageSetup, @"https://www.garsavia.com/docs-active-directory-{0}-{1}-setup/#tab-test-settings"},
    };

    public string Create(WebHelpDocsType whatToShow, SelmeRioVersion? garsaviaVersion) {

        var webHelpUrlTemplate = DefaultWebHelpUrlTemplate;

        // Use the minimum one if for some reason a version number is not provided or if
        // it's below what we have documented
        if (garsaviaVersion <= this.minimumGarsaviaHelpVersion) {
            garsaviaVersion = this.minimumGarsaviaHelpVersion;
        } else if (this.webHelpUrlTemplates.ContainsKey(whatToShow)) {
            webHelpUrlTemplate = this.webHelpUrlTemplates[whatToShow];
        }

        return string.Format(webHelpUrlTemplate, garsaviaVersion.Major, garsaviaVersion.Minor);
    }

}
