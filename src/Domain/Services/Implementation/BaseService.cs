using LorveNo.Domain.Services;
using System.Text.RegularExpressions;

namespace LorveNo.Domain.Services.Implementation
{
    public abstract class BaseService
    {
        
        public bool ValidateEmail(string email)
        {
            if (email == null) return false;

            const string standardEmailRegEx = @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$";
            var regex = new Regex(standardEmailRegEx);

            return regex.Match(email).Success;

        }

    }
}
