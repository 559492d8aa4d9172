namespace ValdaTec.Concrete
{
    using System.Reflection;

    using ValdaTec.Abstract;
    using ValdaTec.Models;

    /// <summary>
    /// This class is stateless. The caller chooses the assembly, and parsing of the version string
    /// is left to SelmeRioVersion.
    /// </summary>
    public class AssemblyFileVersionExtractor: IAssemblyFileVersionExtractor
    {
        /// <inheritdoc />
        public SelmeRioVersion ExtractVersion(Assembly assembly)
        {
            // We tweaked our version number creation so we're now returning a 4 digit number. Mostly this will work, but our old version numbers only had 3 digits, 
            // so the version type has to handle that.
            var rawVersionInfo = Utilities.GetAssemblyFileVersion(assembly);
            return new SelmeRioVersion(rawVersionInfo);
        }
    }
}
