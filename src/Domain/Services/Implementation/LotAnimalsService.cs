/*
 * Records animals being linked to or unlinked from a lot, and keeps a history trail alongside each
 * link. Association runs every item of the request inside one database transaction from
 * UtilsRepository. For each item it changes the animal-lot link, then writes history rows through
 * the history, history-animal, history-lot and history-animal-lot repositories, all on the same
 * connection. Items whose LotId is 0 share a single new History and HistoryLot created for the
 * first of them, while the other items extend the animal's existing history. Any exception rolls
 * back the whole batch and is rethrown as a ServiceException, and the connection is closed in
 * every case.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Repository.Implementation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;

namespace LorveNo.Domain.Services.Implementation
{
    public class LotAnimalsService : BaseService, ILotAnimalsService
    {
        private readonly ILogger _logger;
        private readonly ILotRepository _lotRepository;
        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        private readonly IHistoryLotRepository _historyLotRepository;
        private readonly IHistoryAnimalLotRepository _historyAnimalLotRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public LotAnimalsService(ILogger<LotAnimalsService> logger,
            ILotRepository lotRepository,
            IHistoryRepository historyRepository,
            IHistoryAnimalRepository historyAnimalRepository,
            IHistoryLotRepository historyLotRepository,
            IHistoryAnimalLotRepository historyAnimalLotRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _lotRepository = lotRepository;
            _historyRepository = historyRepository;
            _historyAnimalRepository = historyAnimalRepository;
            _historyLotRepository = historyLotRepository;
            _historyAnimalLotRepository = historyAnimalLotRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// username is only logged; userid becomes the User of any History created.
        /// </summary>
        public void Association(LotAnimalsDTO animals, string username, long userid)
        {
            _logger.LogDebug("enter in: void Association(LotAnimalsDTO animals, string username)");
            _logger.LogDebug("animals: [{0}]", animals);
            _logger.LogDebug("username: [{0}]", username);

            UtilsRepository utilsRepo = new UtilsRepository();
            // Every repository call below receives transaction.Connection, so they all commit or
            // roll back together.
            using (var transaction = utilsRepo.ReturnTransaction())
            {
                try
                {
                    History history = null;
                    HistoryAnimal historyAnimal = null;
                    HistoryLot historyLot = null;
                    HistoryAnimalLot historyAnimalLot = null;

                    // Set once the shared History and HistoryLot for items with LotId 0 exist, so
                    // later such items reuse them. With three such items, the call writes one
                    // History and one HistoryLot but three HistoryAnimal and three
                    // HistoryAnimalLot rows.
                    bool flagNewHistoryUnlinkCreated = false;

                    foreach (LotAnimalsItensDTO item in animals.Itens)
                    {
                        bool isAssociation = !item.ForDeletion;

                        long historyAnimalLotId = 0;

                        if (!isAssociation)
                        {
                            // Read before the link is changed on the next line. A result of 0
                            // sends a removal down the creation path below instead of the unlink
                            // update.
                            historyAnimalLotId = _historyAnimalLotRepository.GetCurrentId(item.AnimalId, animals.LotId, transaction.Connection);
                        }

                        _lotRepository.Association(item.AnimalId, animals.LotId, isAssociation, transaction.Connection);

                        // Associations, and removals without a current record, create history
                        // rows. A removal that has a current record only marks it unlinked, in the
                        // else branch at the bottom.
                        if (isAssociation || historyAnimalLotId == 0)
                        {
                            if (item.LotId == 0)
                            {
                                // The History is created only for the first such item. Later items
                                // attach their HistoryAnimal to the same HistoryId.
                                if (!flagNewHistoryUnlinkCreated)
                                {
                                    history = new HistoryAnimal()
                                    {
                                        CreatedDateTime = DateTime.Now,
                                        HistoryType = HistoryTypeEnum.AnimalToLot,
                                        InputType = InputTypeEnum.AnimalLot,
                                        User = new User() { Id = userid }
                                    };
                                    history = _historyRepository.CreateCommand(history, transaction.Connection);
                                }

                                historyAnimal = new HistoryAnimal()
                                {
                                    HistoryId = history.HistoryId,
                                    Animal = new Animal() { Id = item.AnimalId }
                                };
                                historyAnimal = _historyAnimalRepository.CreateCommand(historyAnimal, transaction.Connection);
                            }
                            else
                            {
                                historyAnimalLot = _historyAnimalLotRepository.GetHistoryByAnimal(item.AnimalId, transaction.Connection);
                                // CreateCommand below puts the new row's id on historyAnimalLot.
                                long previousHistoryAnimalLotId = historyAnimalLot.Id;
                                // The new HistoryLot reuses the HistoryId of the animal's existing
                                // HistoryAnimal and points at the target lot, so the move is
                                // recorded under that same history.
                                historyAnimalLot.HistoryLot = new HistoryLot()
                                {
                                    HistoryId = historyAnimalLot.HistoryAnimal.HistoryId,
                                    Lot = new Lot() { Id = animals.LotId }
                                };

                                historyLot = (HistoryLot)historyAnimalLot.HistoryLot;

                                // An existing HistoryLot for the same history and lot is reused by
                                // id. A new one is created only when the lookup returns 0.
                                long idHistoryLot = _historyLotRepository.GetIdByHistory(historyLot, transaction.Connection);

                                if(idHistoryLot == 0)
                                { //Create new history
                                    historyAnimalLot.HistoryLot = _historyLotRepository.CreateCommand(historyLot, transaction.Connection);
                                }
                                else
                                { //Only update Id
                                    historyLot.HistoryLotId = idHistoryLot;
                                }                                

                                // The new record is written first and the previous one is then
                                // marked unlinked, so the animal's current history moves from the
                                // old record to the new one.
                                _historyAnimalLotRepository.CreateCommand(historyAnimalLot, transaction.Connection);

                                _historyAnimalLotRepository.UpdateHistoryAnimalLotUnlink(previousHistoryAnimalLotId, transaction.Connection);
                            }

                            // Uses the same test as above and completes the rows for items with
                            // LotId 0. The shared HistoryLot is created once and the flag is set
                            // here, after the History above already exists.
                            if (item.LotId == 0)
                            {
                                if (!flagNewHistoryUnlinkCreated)
                                {
                                    historyLot = new HistoryLot()
                                    {
                                        HistoryId = history.HistoryId,
                                        Lot = new Lot() { Id = animals.LotId }
                                    };
                                    historyLot = _historyLotRepository.CreateCommand(historyLot, transaction.Connection);
                                    flagNewHistoryUnlinkCreated = true;
                                }
                                // IsCurrent follows the item: true for an association, false for a
                                // removal that had no current record.
                                historyAnimalLot = new HistoryAnimalLot()
                                {
                                    HistoryLot = historyLot,
                                    HistoryAnimal = historyAnimal,
                                    IsCurrent = isAssociation
                                };
                                _historyAnimalLotRepository.CreateCommand(historyAnimalLot, transaction.Connection);
                            }
                        }
                        else 
                        { 
                            // A removal with a current record only marks that record unlinked; no
                            // new history is written.
                            _historyAnimalLotRepository.UpdateHistoryAnimalLotUnlink(historyAnimalLotId,
                                            transaction.Connection);
                        }
                    }

                    // Commit happens only after every item has succeeded, so one failing item
                    // undoes all earlier items in the batch.
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    throw new ServiceException("Erro ao tentar associar o animal ao lote. ", e);
                }
                finally
                {
                    // Runs on success and on failure alike, after Commit or Rollback.
                    utilsRepo.CloseResources(transaction.Connection);
                }
            }
            
            _logger.LogDebug("exit: void Association(LotAnimalsDTO animals, string username))");
        }
    }
}
