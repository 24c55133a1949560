/*
 * Records a drug-administration history entry against either a single animal or a lot. It first
 * resolves the referenced user and target from their repositories, then passes the entry to the
 * drug history repository. Both entry points change the incoming HistoryDrug in place: they
 * replace its user and target with the stored entities, stamp the creation time, and return that
 * same instance. A target whose Id is 0 is looked up by code or name within the property, and any
 * other Id is looked up directly. A missing target raises a localized ValidationException, and a
 * RepositoryException is rewrapped as ServiceException.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;

namespace LorveNo.Domain.Services.Implementation
{
    public class HistoryDrugService : BaseService, IHistoryDrugService
    {
        private readonly ILogger _logger;
        private readonly IHistoryDrugRepository _historyDrugRepository;
        private readonly ILotRepository _lotRepository;
        private readonly IAnimalRepository _animalRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        private readonly IUserRepository _userRepository;

        public HistoryDrugService(ILogger<AreaService> logger, IHistoryDrugRepository historyDrugRepository, IUserRepository userRepository
            , ILotRepository lotRepository
            , IAnimalRepository animalRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _historyDrugRepository = historyDrugRepository;
            _userRepository = userRepository;
            _lotRepository = lotRepository;
            _localizer = localizer;
            _animalRepository = animalRepository;
        }

        /// <summary>
        /// History must be a HistoryAnimal and History.User must be non-null, or the cast or the
        /// username read throws before any validation runs.
        /// </summary>
        public HistoryDrug CreateAnimal(HistoryDrug historyDrug, long accountId, long propertyId)
        {
            _logger.LogDebug("enter in: HistoryDrug CreateAnimal(HistoryDrug historyDrug, long accountId, long propertyId)");
            _logger.LogDebug("historyWeight: [{0}]", historyDrug);

            // Only the username is taken from the input, and the caller's user object is replaced
            // by the stored one matched on it.
            historyDrug.History.User = this._userRepository.GetByUsername(historyDrug.History.User.Username);

            // A null Animal is rejected here because its Id and Code are read right after.
            if (((HistoryAnimal)historyDrug.History).Animal == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.AnimalNotFound"]);
            }

            var animalId = ((HistoryAnimal)historyDrug.History).Animal.Id;
            Animal animal;

            // Id 0 means the caller named the animal by code: Animal{Id=0, Code="B7"} resolves
            // through GetByCode("B7", propertyId). A nonzero Id resolves through GetById, scoped
            // by accountId instead.
            if (animalId == 0)
            {
                var code = ((HistoryAnimal)historyDrug.History).Animal.Code;
                animal = _animalRepository.GetByCode(code, propertyId);
            }
            else
            {
                animal = _animalRepository.GetById(animalId, accountId);
            }

            ((HistoryAnimal)historyDrug.History).Animal = animal;

            // The lookup result is assigned to the history before this check, so the history holds
            // a null Animal when this exception is thrown.
            if (animal == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.AnimalNotFound"]);
            }

            this.ValidateSave(historyDrug);

            // Local server time is used, and it is set only once the animal has been found.
            historyDrug.History.CreatedDateTime = DateTime.Now;

            // Only RepositoryException is wrapped, and any other exception from the repository
            // passes through unchanged.
            try
            {
                this._historyDrugRepository.CreateAnimal(historyDrug);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar criar HistoryDrug", re);
            }

            _logger.LogDebug("exit: History CreateAnimal(History history, long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", historyDrug);

            return historyDrug;
        }

        /// <summary>
        /// Same flow as CreateAnimal, but History must be a HistoryLot. The lot is resolved by name
        /// within propertyId when its Id is 0, and otherwise by GetById with no account or property
        /// scope.
        /// </summary>
        public HistoryDrug CreateLot(HistoryDrug historyDrug, long accountId, long propertyId)
        {
            _logger.LogDebug("enter in: HistoryDrug CreateAnimal(HistoryDrug historyDrug, long accountId, long propertyId)");
            _logger.LogDebug("historyWeight: [{0}]", historyDrug);

            historyDrug.History.User = this._userRepository.GetByUsername(historyDrug.History.User.Username);

            if (((HistoryLot)historyDrug.History).Lot == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.LotNotFound"]);
            }

            // The incoming lot is given a new Property carrying propertyId, and that object is
            // then replaced by the repository result a few steps later.
            var LotId = ((HistoryLot)historyDrug.History).Lot.Id;
            ((HistoryLot)historyDrug.History).Lot.Property = new Property();
            ((HistoryLot)historyDrug.History).Lot.Property.Id = propertyId;

            // Unlike CreateAnimal, the timestamp is set before the target lookup, so it is already
            // stamped when a missing lot causes a throw.
            historyDrug.History.CreatedDateTime = DateTime.Now;
            Lot lot;

            if (LotId == 0)
            {
                var name = ((HistoryLot)historyDrug.History).Lot.Name;
                lot = _lotRepository.GetByName(name, propertyId);
            }
            else
            {
                lot = _lotRepository.GetById(LotId);
            }

            ((HistoryLot)historyDrug.History).Lot = lot;

            if (lot == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.LotNotFound"]);
            }

            this.ValidateSave(historyDrug);

            try
            {
                this._historyDrugRepository.CreateLot(historyDrug);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar criar HistoryDrug", re);
            }

            _logger.LogDebug("exit: History CreateAnimal(History history, long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", historyDrug);

            return historyDrug;
        }

        private void ValidateSave(HistoryDrug historyDrug)
        {
        }
    }
}
