/*
 * An empty subclass of ASP.NET's PageHandlerFactory that inherits all page-handler creation
 * unchanged.
 */
using System.Web;
using System.Web.UI;

namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public class CEPSPageHandlerFactory : PageHandlerFactory
    {
    }
}
