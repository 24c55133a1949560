/*
 * Authenticates from a LogInDTO and returns a User, and looks up the nullable trajectory access
 * date for a username.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.Services
{
    public interface IUserAccessControlService
    {
        User AuthenticatedUser(LogInDTO login);

        DateTime? GetDateTrajectoryAccessLimit(string username);
    }
}
