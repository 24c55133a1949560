/*
 * Declares read-only access to profiles, either by id or all at once.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Services
{
    public interface IProfileService
    {
        Profile GetById(long id);
        ICollection<Profile> GetAll();
    }
}
