/*
 * Handles product updates. The new-version checker decides whether an update is available.
 * Downloading means opening the testing-mode-dependent download URL through the URL opener, so
 * nothing is fetched in-process and the result is whatever the opener reports.
 */
namespace ValdaTec.Concrete
{
    using ValdaTec.Abstract;

    public class UpgradeProvider: IUpgradeProvider
    {
        private readonly INewVersionChecker newVersionChecker;

        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;

        private readonly IUrlOpener urlOpener;

        public UpgradeProvider(
            INewVersionChecker newVersionChecker, 
            ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider,
            IUrlOpener urlOpener)
        {
            this.newVersionChecker = newVersionChecker;
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.urlOpener = urlOpener;
        }

        /// <inheritdoc />
        public bool DownloadUpdate()
        {
            // The URL is read on each call, so a testing-mode change switches between the dev and
            // production download without a restart.
            var downloadUrl = this.testingModeAdjustedValueProvider.GetProductDownloadUrl();

            return this.urlOpener.OpenUrl(downloadUrl);
        }

        /// <inheritdoc />
        public bool IsUpdateAvailable()
        {
            return this.newVersionChecker.IsNewerVersionAvailable();
        }
    }
}
