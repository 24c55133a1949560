/*
 * Declares how properties are stored and read. Lists are scoped by user id or account id. Name and
 * CNPJ lookups are also scoped by account. Single-field reads return the UTC offset, name, type or
 * georeferencing of a property id. A paged search comes with a matching Count.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IPropertyRepository
    {
        Property Create(Property property);
        Property Update(Property property);
        void Delete(long id);
        Property GetById(long id);
        ICollection<Property> GetAll(long userId);
        /// <summary>
        /// Returns PropertyDTO shapes for the same user scope as GetAll.
        /// </summary>
        ICollection<PropertyDTO> GetAllDTO(long userId);
        Property GetByName(string name, long accountId);
        Property GetByCNPJ(string cnpj, long accountId);
        ICollection<Property> List(string search, int limit, long offset, long accountId);
        /// <summary>
        /// Returns the offset as a short, which matches the short offsetUTC taken by the simplified
        /// device report.
        /// </summary>
        short GetOffsetUTCById(long id);
        string GetNameById(long id);
        PropertyTypeEnum GetPropertyTypeById(long Id);
        /// <summary>
        /// Takes the same search and account as List, so callers can pair it with List when paging.
        /// </summary>
        int Count(string search, long accountId);
        Georeferencing GetGeoreferencingById(long id);
    }
}
