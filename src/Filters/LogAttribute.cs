/*
 * Action filter that, when Program.IsLogEnabled is true, records the request URL, action name,
 * local time and remote IP and port, runs the action and then works out the response status. Only
 * responses other than 200 or 201 go to LogManager.Add, and for an ObjectResult error the
 * serialised value becomes the message. Any exception raised while building the entry is caught
 * and dropped, so the response is left as the action produced it.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace DelineaCredentialCache.Filters
{
    public class LogAttribute : Attribute, IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {


            // With logging off the action runs and nothing is recorded.
            if (Program.IsLogEnabled == false)
            {
                await next();
                return;
            }

            var actionDescriptor = context.ActionDescriptor;

            var log = new Log();

            log.RequestURI = new Uri(context.HttpContext.Request.GetDisplayUrl());
            log.Action = actionDescriptor.RouteValues["action"];
            log.DateTime = DateTime.Now;
            log.Origin = Convert.ToString(context.HttpContext.Connection.RemoteIpAddress) + ":" + Convert.ToString(context.HttpContext.Connection.RemotePort);

            // The status is known only after the action has run, so the request details are
            // captured first and the result is read afterwards.
            var resultContext = await next(); // We get the response from the next filter/controller.

            try
            {
                var response = resultContext.Result as ObjectResult;

                if (response != null)
                {
                    // An ObjectResult with no StatusCode counts as 200.
                    log.ResponseStatus = (HttpStatusCode)(response.StatusCode ?? (int)HttpStatusCode.OK);

                     
                    if (log.ResponseStatus != HttpStatusCode.OK && log.ResponseStatus != HttpStatusCode.Created)
                    {
                        log.Message = JsonConvert.SerializeObject(response.Value);
                    }

                }
                else
                {
                    // Try to reflectively get a property named "StatusCode"
                    PropertyInfo statusCodeProp = resultContext.Result?.GetType().GetProperty("StatusCode");
                    int statusCode = (int)HttpStatusCode.OK; // default
                    // Results without a body, such as those from Unauthorized() or NotFound(),
                    // expose an int StatusCode property that is read by reflection.
                    if (statusCodeProp != null && statusCodeProp.CanRead && statusCodeProp.PropertyType == typeof(int))
                    {
                        // Get the value from the result object instance
                        statusCode = (int)(statusCodeProp.GetValue(resultContext.Result) ?? HttpStatusCode.InternalServerError);
                    }
                    else if (resultContext.Exception != null)
                    {
                        // With no readable status but an exception on the context, the call is
                        // logged as 500; otherwise it stays at the default of 200 and is not
                        // logged.
                        statusCode = (int)HttpStatusCode.InternalServerError;
                    }

                    log.ResponseStatus = (HttpStatusCode)statusCode;
                }

                // Successful 200 and 201 responses are never stored, whichever branch set the
                // status.
                if (log.ResponseStatus != HttpStatusCode.OK && log.ResponseStatus != HttpStatusCode.Created)
                {
                    LogManager.Add(log);
                }


            }
            catch (Exception)
            {
            }


           

        }



    }
}
