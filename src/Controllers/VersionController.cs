/*
 * Reports the deployed server version and accepts mobile error reports and new-account sign-ups.
 * The repositories are built inside each action rather than coming in through the constructor.
 */
using System;
using LorveNo.Application.Controllers;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository.Implementation;
using Microsoft.Extensions.Logging;

using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Controllers
{
    [Route("api/[controller]")]
    public class VersionController : BaseController
    {
        /// <summary>
        /// Returns the versionDeploy environment variable, or an empty string when it is not set.
        /// </summary>
        [HttpGet]
        public string Get()
        {
            var serverVersion = String.Empty;
            var version = System.Environment.GetEnvironmentVariable("versionDeploy");
            if (version != null)
            {
                serverVersion = version;
            }

            return serverVersion;
        }

        [HttpPost("errormobile")]
        public void SaveError([FromBody] ErrorMobile error)
        {
            var repository = new ErrorMobileRepository();
            repository.Create(error);
        }

        [HttpPost("newaccount/{propertyName}")]
        public void SaveNewAccount([FromBody] User user, string propertyName)
        {
            // UserRepository gets a logger built by GetLogger.
            var repository = new UserRepository(GetLogger<UserRepository>());
            repository.CreateNewUser(user, propertyName);
        }


        /// <summary>
        /// Each call creates a new LoggerFactory and takes a typed logger from it.
        /// </summary>
        private ILogger<T> GetLogger<T>()
        {
            var factory = new LoggerFactory();
            return factory.CreateLogger<T>();
        }
    }
}
