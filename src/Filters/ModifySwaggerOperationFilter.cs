using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace DelineaCredentialCache.Filters
{
    /// <summary>
    /// Swagger Operation Filter to modify the operation description for the "api/token" endpoint.
    /// </summary>
    public class ModifySwaggerOperationFilter : IOperationFilter
    {

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // RelativePath is the route template without a leading slash. Only the anonymous token
            // endpoint gets this note.
            if (context.ApiDescription.RelativePath == "api/token")
            {
                operation.Description = "This endpoint does not require authorization.";
            }

        }
    }
}
