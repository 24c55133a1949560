/*
 * Declares one read, which returns every language.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface ILanguageRepository
    {
        ICollection<Language> GetAll();
    }
}
