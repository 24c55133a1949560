/*
 * Records a supplement history entry for one animal or for a lot, following the same
 * resolve-then-persist sequence used for drug entries. Each create call loads the stored user by
 * username and resolves the target by code, name or Id. It writes those entities and a creation
 * time back into the passed HistorySupplement, forwards it to IHistorySupplementRepository, and
 * returns the same object. The caller must supply a History of the subtype matching the call,
 * HistoryAnimal or HistoryLot, because each method casts to it unconditionally. A target that
 * cannot be found stops the call with a localized ValidationException before anything is
 * persisted.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;

namespace LorveNo.Domain.Services.Implementation
{
    public class HistorySupplementService : BaseService, IHistorySupplementService
    {
        private readonly ILogger _logger;
        private readonly IHistorySupplementRepository _HistorySupplementRepository;
        private readonly ILotRepository _lotRepository;
        private readonly IAnimalRepository _animalRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        private readonly IUserRepository _userRepository;

        public HistorySupplementService(ILogger<AreaService> logger, IHistorySupplementRepository HistorySupplementRepository, IUserRepository userRepository
            , ILotRepository lotRepository
            , IAnimalRepository animalRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _HistorySupplementRepository = HistorySupplementRepository;
            _userRepository = userRepository;
            _lotRepository = lotRepository;
            _localizer = localizer;
            _animalRepository = animalRepository;
        }

        /// <summary>
        /// Works on the caller's object directly, so after a successful call the argument and the
        /// return value are the same instance with resolved references.
        /// </summary>
        public HistorySupplement CreateAnimal(HistorySupplement HistorySupplement, long accountId, long propertyId)
        {
            _logger.LogDebug("enter in: HistorySupplement CreateAnimal(HistorySupplement HistorySupplement, long accountId, long propertyId)");
            _logger.LogDebug("historyWeight: [{0}]", HistorySupplement);

            // A null History.User throws at this line, since its Username is read before any
            // check.
            HistorySupplement.History.User = this._userRepository.GetByUsername(HistorySupplement.History.User.Username);

            // The animal reference must be present even when only its code is known, because its
            // Id and Code drive the lookup below.
            if (((HistoryAnimal)HistorySupplement.History).Animal == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.AnimalNotFound"]);
            }

            var animalId = ((HistoryAnimal)HistorySupplement.History).Animal.Id;
            Animal animal;

            // Animal{Id=0, Code="C3"} searches by code inside propertyId, while Animal{Id=42}
            // loads id 42 inside accountId, so the property argument matters only in the first
            // case.
            if (animalId == 0)
            {
                var code = ((HistoryAnimal)HistorySupplement.History).Animal.Code;
                animal = _animalRepository.GetByCode(code, propertyId);
            }
            else
            {
                animal = _animalRepository.GetById(animalId, accountId);
            }

            ((HistoryAnimal)HistorySupplement.History).Animal = animal;

            // Both a missing reference and a failed lookup produce the same localized
            // AnimalNotFound message.
            if (animal == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.AnimalNotFound"]);
            }

            this.ValidateSave(HistorySupplement);

            // The creation time is stamped only after the animal lookup succeeds, just before
            // persistence.
            HistorySupplement.History.CreatedDateTime = DateTime.Now;

            // Repository failures surface as ServiceException with the original kept as the inner
            // exception.
            try
            {
                this._HistorySupplementRepository.CreateAnimal(HistorySupplement);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar criar HistorySupplement", re);
            }

            _logger.LogDebug("exit: History CreateAnimal(History history, long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", HistorySupplement);

            return HistorySupplement;
        }

        /// <summary>
        /// History must be a HistoryLot. The lot lookup is keyed by name when Id is 0, and by Id
        /// alone otherwise.
        /// </summary>
        public HistorySupplement CreateLot(HistorySupplement HistorySupplement, long accountId, long propertyId)
        {
            _logger.LogDebug("enter in: HistorySupplement CreateAnimal(HistorySupplement HistorySupplement, long accountId, long propertyId)");
            _logger.LogDebug("historyWeight: [{0}]", HistorySupplement);

            HistorySupplement.History.User = this._userRepository.GetByUsername(HistorySupplement.History.User.Username);

            if (((HistoryLot)HistorySupplement.History).Lot == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.LotNotFound"]);
            }

            // The Id is captured before the lot's Property is overwritten with a new one holding
            // propertyId.
            var LotId = ((HistoryLot)HistorySupplement.History).Lot.Id;
            ((HistoryLot)HistorySupplement.History).Lot.Property = new Property();
            ((HistoryLot)HistorySupplement.History).Lot.Property.Id = propertyId;

            HistorySupplement.History.CreatedDateTime = DateTime.Now;
            Lot lot;

            // For example, Lot{Id=0, Name="North"} calls GetByName("North", propertyId), while a
            // nonzero Id calls GetById with that Id only.
            if (LotId == 0)
            {
                var name = ((HistoryLot)HistorySupplement.History).Lot.Name;
                lot = _lotRepository.GetByName(name, propertyId);
            }
            else
            {
                lot = _lotRepository.GetById(LotId);
            }

            ((HistoryLot)HistorySupplement.History).Lot = lot;

            // The history already points at the null lot when this exception is thrown, because
            // the assignment happens first.
            if (lot == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.LotNotFound"]);
            }

            this.ValidateSave(HistorySupplement);

            try
            {
                this._HistorySupplementRepository.CreateLot(HistorySupplement);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar criar HistorySupplement", re);
            }

            _logger.LogDebug("exit: History CreateAnimal(History history, long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", HistorySupplement);

            return HistorySupplement;
        }

        private void ValidateSave(HistorySupplement HistorySupplement)
        {
        }
    }
}
