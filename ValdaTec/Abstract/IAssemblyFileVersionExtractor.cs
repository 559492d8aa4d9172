using System.Reflection;
using ValdaTec.Models;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Reads the product version from an assembly's file version.
    /// </summary>
    public interface IAssemblyFileVersionExtractor
    {
        SelmeRioVersion ExtractVersion(Assembly assembly);
    }
}
