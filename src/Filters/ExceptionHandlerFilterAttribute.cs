/*
 * Turns exceptions thrown by MVC actions into text responses labelled text/xml. Validation errors
 * give 400 and unauthorized errors give 401, both carrying the exception message. Anything else
 * gives 500. Service and repository exceptions keep their message, while all other exceptions are
 * replaced by a fixed Portuguese notice asking the user to contact the system administrator.
 */
using LorveNo.Domain.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace LorveNo.Filters
{
public class ExceptionHandlerFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            var message = context.Exception.Message;

            if (context.Exception is Domain.Exceptions.ValidationException)
            {
                context.Result = new ContentResult
                {
                    ContentType = "text/xml",
                    Content = message,
                    StatusCode = 400
                };
            }
            else if (context.Exception is Domain.Exceptions.UnauthorizedException)
            {
                context.Result = new ContentResult
                {
                    ContentType = "text/xml",
                    Content = message,
                    StatusCode = 401
                };
            }
            else
            {
                // Take Care of some sensitive informations
                var result = "Um erro interno ocorreu no servidor, contate o administrador do sistema";
                // Only these two types pass their own message through. Any other exception, such
                // as a NullReferenceException, gets the generic notice instead.
                if (context.Exception is ServiceException || context.Exception is RepositoryException)
                {
                    result = message;
                }

                context.Result = new ContentResult
                {
                    ContentType = "text/xml",
                    Content = result,
                    StatusCode = 500
                };
            }
        }
    }
}
