/*
 * Builds the options for ASP.NET Core's exception handler middleware. The handler reads the caught
 * exception from the request features and picks the status code by the exception's type. It writes
 * a plain-text body only for 400 responses.
 */
using Belbeno.Oik.Web.Features.Actions;
using Belbeno.Oik.Web.Features.Auth;
using Belbeno.Oik.Web.Features.Tm;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Belbeno.Oik.Web.Infrastructure.Util
{
    public static class ExceptionUtil
    {
        /// <summary>
        /// Answers an exception with its status code: not found 404, forbidden 403, a refused command
        /// or a malformed tag 400 with the message, anything else 500.
        /// </summary>
        public static ExceptionHandlerOptions ContextMiddleware() =>
            new()
            {
                AllowStatusCode404Response = true,
                ExceptionHandler = async context =>
                {
                    var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
                    // A missing feature gives a null error, which only the discard arm matches, so
                    // the answer is 500. AllowStatusCode404Response lets the middleware send a 404
                    // set by the handler instead of rethrowing the exception.
                    context.Response.StatusCode = error switch
                    {
                        NotFoundException or QueryTmTagList.ResponseNotFoundException => StatusCodes.Status404NotFound,
                        ForbiddenException => StatusCodes.Status403Forbidden,
                        CommandTelecontrol.ResponseException or CommandTeleregulate.ResponseException
                            or CommandSignIn.ResponseException or TmTagsParser.ParseException => StatusCodes.Status400BadRequest,
                        _ => StatusCodes.Status500InternalServerError
                    };
                    if (context.Response.StatusCode == StatusCodes.Status400BadRequest)
                    {
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        // Every 400 arm matches a non-null exception, so error is set here. Other
                        // statuses go out with an empty body.
                        await context.Response.WriteAsync(error!.Message);
                    }
                }
            };
    }
}
