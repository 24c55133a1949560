/*
 * One read returns every Language and takes no scope arguments.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Services
{
    public interface ILanguageService
    {
        ICollection<Language> GetAll();
    }
}
