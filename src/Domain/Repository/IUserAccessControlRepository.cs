/*
 * One lookup gives a nullable trajectory access date for a username.
 */
using LorveNo.Domain.Models;
using System;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Repository
{
    public interface IUserAccessControlRepository
    {
        DateTime? GetDateTrajectoryAccessLimit(string username);
    }
}
