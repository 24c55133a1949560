/*
 * Declares read-only access to profiles, by id or as a full list.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IProfileRepository
    {
        Profile GetById(long id);
        ICollection<Profile> GetAll();
    }
}
