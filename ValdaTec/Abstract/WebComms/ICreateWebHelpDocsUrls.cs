/*
 * Builds a help documentation URL string for a topic and a product version.
 */
using ValdaTec.Models;

namespace ValdaTec.Abstract.WebComms
{
	public interface ICreateWebHelpDocsUrls
	{
		string Create(WebHelpDocsType whatToShow, SelmeRioVersion garsaviaVersion);
	}
}
