/*
 * Opens the help page for a topic by loading the shared settings, asking the URL creator for a
 * link for the stored product version, and handing that link to the URL opener.
 */
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Concrete.WebComms;

public class WebHelpDocs : IOpener<WebHelpDocsType> {
    private readonly IReadOnlySharedSettingsProvider settingsProvider;
    private readonly ICreateWebHelpDocsUrls webHelpDocsUrls;
    private readonly IUrlOpener urlOpener;

    public WebHelpDocs(IReadOnlySharedSettingsProvider settingsProvider, ICreateWebHelpDocsUrls webHelpDocsUrls, IUrlOpener urlOpener) {
        this.settingsProvider = settingsProvider;
        this.webHelpDocsUrls = webHelpDocsUrls;
        this.urlOpener = urlOpener;
    }

    public void Open(WebHelpDocsType docType) {
        SelmeRioSharedSettings loadedSettings = settingsProvider.Load();
        // If loading the settings returns null, a null version is passed on and the creator
        // decides what to use.
        var url = webHelpDocsUrls.Create(docType, loadedSettings?.GarsaviaVersion);
        urlOpener.OpenUrl(url);
    }
}
