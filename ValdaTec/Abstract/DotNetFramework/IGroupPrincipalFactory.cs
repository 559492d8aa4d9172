/*
 * Returns disposable group wrappers for two specific groups.
 */
namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IGroupPrincipalFactory
    {
        IGroupPrincipal GetGarsaviaAdminsGroup();
        IGroupPrincipal GetDomainAdminsGroup();
    }
}
