/*
 * Declares how an IeltsPresentation is obtained from an HTTP request's context.
 */
namespace GalbeDor.Web;

using Microsoft.AspNetCore.Http;

using GalbeDor.Web;

public interface IIeltsPresentation
{
    IeltsPresentation Current(HttpContext context);
}
