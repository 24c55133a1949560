/*
 * Builds the business type list in memory from two enum members, with no repository involved. Each
 * entry's Id is the enum's integer value, and its Name is looked up in the localizer under
 * "businessType." plus the enum member name. The list is then sorted by the localized name, so the
 * returned order depends on the translations of the current culture, not on the enum order.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;

namespace LorveNo.Domain.Services.Implementation
{
    public class BusinessTypeService : BaseService, IBusinessTypeService
    {
        #region Attributes
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        #endregion

        public BusinessTypeService(ILogger<BusinessTypeService> logger,
                                   IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        public ICollection<BusinessType> GetAll()
        {
            _logger.LogDebug("enter in: BusinessType GetAll()");

            ICollection<BusinessType> lstBusinessType = new List<BusinessType>();

            // The key is made from the enum member name, for example
            // "businessType.BuySellAnimals", so renaming an enum member requires a matching
            // resource key.
            BusinessType bt = new BusinessType()
            {
                Id = (int)BusinessTypeEnum.BuySellAnimals,
                Name = _localizer["businessType." + BusinessTypeEnum.BuySellAnimals.ToString()]
            };

            lstBusinessType.Add(bt);


            bt = new BusinessType()
            {
                Id = (int)BusinessTypeEnum.SlaughterHouse,
                Name = _localizer["businessType." + BusinessTypeEnum.SlaughterHouse.ToString()]
            };

            lstBusinessType.Add(bt);
            var auxlst = lstBusinessType.ToList();
            // string.CompareTo compares using the current culture, so the order can differ between
            // languages. The sorted list is copied into a new collection before it is returned.
            auxlst.Sort(delegate (BusinessType x, BusinessType y) {
                return x.Name.CompareTo(y.Name);
            });
            lstBusinessType = new List<BusinessType>(auxlst);

            _logger.LogDebug("exit: ICollection<listBusinessType> GetAll(bool OnlyActives)");
            _logger.LogDebug("return: [{0}]", lstBusinessType);

            return lstBusinessType;
        }
    }
}
