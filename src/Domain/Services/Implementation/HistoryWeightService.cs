/*
 * Records animal and lot weighings and serves read views of the weighing history. A new or edited
 * weighing is written in one transaction together with the animal's or lot's current weight. Every
 * write follows the same steps: validate, open a transaction from
 * UtilsRepository.ReturnTransaction, pass connection.Connection to each repository call, commit,
 * roll back on RepositoryException and rethrow it as ServiceException, then close the connection
 * in finally. The read side offers paged lists for a data table, monthly weighing counts by
 * gender, per-animal weight series and differences, filtered reports, Excel or PDF downloads and a
 * line chart; input problems surface as ValidationException with localized messages.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Chart;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Repository.Implementation;
using LorveNo.Domain.Report;
using LorveNo.Domain.Report.Excel;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Service for weighing history; the repositories and localizer are injected and held for the
    /// instance's lifetime.
    /// </summary>
    public class HistoryWeightService : BaseService, IHistoryWeightService
    {
        private readonly ILogger _logger;
        private readonly IHistoryWeightRepository _historyWeightRepository;
        private readonly IPropertyRepository _propertyRepository;
        private readonly ILotRepository _lotRepository;
        private readonly IAnimalRepository _animalRepository;
        /// <summary>
        /// Gives the localized ValidationException messages; DownloadReport also uses it to make a
        /// culture-specific copy for report text.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Stores the injected dependencies only; nothing is loaded or validated at construction.
        /// </summary>
        public HistoryWeightService(ILogger<AreaService> logger,
            IHistoryWeightRepository historyWeightRepository,
            IUserRepository userRepository,
            ILotRepository lotRepository,
            IAnimalRepository animalRepository,
            IPropertyRepository propertyRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            this._logger = logger;
            this._historyWeightRepository = historyWeightRepository;
            this._userRepository = userRepository;
            this._lotRepository = lotRepository;
            this._animalRepository = animalRepository;
            this._propertyRepository = propertyRepository;
            this._localizer = localizer;
        }
        /// <summary>
        /// Resolves the stored user from the username, then finds the animal. A non-zero Id is
        /// looked up within the account; an Id of 0 is looked up by code within the property. It
        /// copies the new weight onto that animal and, in one transaction, updates the animal's
        /// weight and inserts the history row. History must be a HistoryAnimal, or the casts throw
        /// InvalidCastException.
        /// </summary>
        public HistoryWeight CreateAnimal(HistoryWeight historyWeight, long accountId, long propertyId)
        {

            _logger.LogDebug("enter in: HistoryWeight CreateAnimal(HistoryWeight historyWeight, long propertyId)");
            _logger.LogDebug("historyWeight: [{0}]", historyWeight);

            // Replaces the caller's user object with the stored one, so the incoming History.User
            // must be non-null and carry a Username.
            historyWeight.History.User = _userRepository.GetByUsername(historyWeight.History.User.Username);

            // This check must run before the Id is read on the next line, which would otherwise
            // dereference a null animal.
            if (((HistoryAnimal)historyWeight.History).Animal == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.AnimalNotFound"]);
            }

            var animalId = ((HistoryAnimal)historyWeight.History).Animal.Id;
            string animalCode;

            Animal animal = null;
            // An Id of 0 means the caller named the animal only by its code. For example, Animal {
            // Id = 0, Code = c } goes to GetByCode(c, propertyId), while Id = 7 goes to GetById(7,
            // accountId).
            if (animalId == 0)
            {
                animalCode = ((HistoryAnimal)historyWeight.History).Animal.Code;
                animal = _animalRepository.GetByCode(animalCode, propertyId);
            }
            else
            {
                animal = _animalRepository.GetById(animalId, accountId);
            }

            // Both lookups can yield null, and both produce the same localized not-found message.
            if (animal == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.AnimalNotFound"]);
            }

            ((HistoryAnimal)historyWeight.History).Animal = animal;
            // The loaded animal takes the weighing's weight, so UpdateWeight stores this weighing
            // as the animal's current weight.
            animal.Weight = historyWeight.Weight;

            // Both writes below share this one transaction, so the animal update and the history
            // insert commit together or not at all.
            using (var connection = new UtilsRepository().ReturnTransaction())
            {

                try
                {
                    _animalRepository.UpdateWeight(animal, connection.Connection);

                    this.ValidateSave(historyWeight);
                    // The creation time is stamped here from local server time, DateTime.Now, and
                    // replaces any value the caller sent.
                    historyWeight.History.CreatedDateTime = DateTime.Now;
                    _historyWeightRepository.CreateAnimal(historyWeight, connection.Connection);

                    // Commit happens only after both writes succeed.
                    connection.Commit();

                }
                catch (RepositoryException e)
                {
                    // On a repository failure the transaction is rolled back and the error is
                    // rethrown as ServiceException with the original as inner exception.
                    connection.Rollback();
                    throw new ServiceException("Erro ao tentar criar HistoryWeight", e);
                }
                finally
                {
                    // Runs on success and on failure alike, so the connection is always released.
                    var utils = new UtilsRepository();
                    utils.CloseResources(connection.Connection);
                }
            }

            _logger.LogDebug("exit: History CreateAnimal(History history, long propertyId)");
            _logger.LogDebug("return: [{0}]", historyWeight);
            return historyWeight;
        }

        /// <summary>
        /// Lot counterpart of CreateAnimal. The weight is validated before any lookup. A non-zero
        /// lot Id is looked up without account scope, and an Id of 0 is looked up by name within
        /// the property. The lot returned by UpdateWeight replaces History.Lot before the history
        /// row is inserted in the same transaction. History must be a HistoryLot for the casts to
        /// succeed.
        /// </summary>
        public HistoryWeight CreateLot(HistoryWeight historyWeight, long accountId, long propertyId)
        {
            _logger.LogDebug("enter in: HistoryWeight CreateLot(HistoryWeight historyWeight, long propertyId)");
            _logger.LogDebug("historyWeight: [{0}]", historyWeight);

            // Weight validation happens first here, so a non-positive weight is rejected before
            // any user or lot lookup.
            this.ValidateSave(historyWeight);

            historyWeight.History.User = _userRepository.GetByUsername(historyWeight.History.User.Username);

            var lotId = ((HistoryLot)historyWeight.History).Lot.Id;
            string lotName;

            Lot lot = null;
            // An Id of 0 means the lot was given by name only; the name is then matched within
            // propertyId.
            if (lotId == 0)
            {
                lotName = ((HistoryLot)historyWeight.History).Lot.Name;
                lot = _lotRepository.GetByName(lotName, propertyId);
            }
            else
            {
                lot = _lotRepository.GetById(lotId);
            }

            if (lot == null)
            {
                throw new ValidationException(_localizer["AnimalChart.Weighing.LotNotFound"]);
            }
            // The new weighing becomes the lot's current weight, and UpdateWeight persists it.
            lot.Weight = historyWeight.Weight;

            var utils = new UtilsRepository();

            // The lot weight update and the history insert share this transaction; commit comes
            // after the insert.
            using (var connection = utils.ReturnTransaction())
            {
                ((HistoryLot)historyWeight.History).Lot = _lotRepository.UpdateWeight(lot, connection.Connection);
                  // The creation time is stamped from local server time before the history row is
                  // written.
                  historyWeight.History.CreatedDateTime = DateTime.Now; 
                try
                {

                    this._historyWeightRepository.CreateLot(historyWeight, connection.Connection);

                    connection.Commit();
                }
                catch (RepositoryException e)
                {
                    connection.Rollback();
                    throw new ServiceException("Erro ao tentar criar HistoryWeight", e);
                }
                finally
                {
                    // The connection is closed whether the commit succeeded or an exception is
                    // propagating.
                    utils.CloseResources(connection.Connection);
                }
            }
            _logger.LogDebug("exit: History CreateLot(History history, long propertyId)");
            _logger.LogDebug("return: [{0}]", historyWeight);
            return historyWeight;
        }
        
        /// <summary>
        /// Edits an animal weighing by replacing it. It builds a fresh HistoryWeight that points at
        /// the same HistoryAnimalId and validates its weight. In one transaction it then sets the
        /// animal's current weight, deletes the old weighing row by historyAnimalWeight.Id and
        /// inserts the new row through CreateCommand.
        /// </summary>
        public void UpdateAnimalWeight(HistoryAnimalWeight historyAnimalWeight)
        {
            _logger.LogDebug("enter in: void UpdateAnimalWeight(HistoryAnimalWeight historyAnimalWeight)");
            _logger.LogDebug("historyAnimalWeight: [{0}]", historyAnimalWeight);

            var historyWeight = new HistoryWeight();
            historyWeight.Weight = historyAnimalWeight.Weight;
            historyWeight.DateWeighing = historyAnimalWeight.DateWeighing;
            historyWeight.History = new HistoryAnimal();
            // Marks the new history as an animal entry; UpdateLotWeight builds the same object
            // with InputTypeEnum.Lot and a HistoryLot.
            historyWeight.History.InputType = InputTypeEnum.Animal;
            ((HistoryAnimal)historyWeight.History).HistoryAnimalId = historyAnimalWeight.HistoryAnimalId;

            this.ValidateSave(historyWeight);

            var utils = new UtilsRepository();

            using (var connection = utils.ReturnTransaction())
            {

                try
                {
                    // A bare Animal with only Id and Weight filled is handed to UpdateWeight; no
                    // other animal data is loaded.
                    var animal = new Animal();
                    animal.Id = historyAnimalWeight.AnimalId;
                    animal.Weight = historyAnimalWeight.Weight;
                    _animalRepository.UpdateWeight(animal, connection.Connection);
                    // The delete comes before the insert, and both sit in one transaction, so a
                    // repository failure on either is rolled back together.
                    _historyWeightRepository.DeleteAnimalWeight(historyAnimalWeight.Id, connection.Connection);
                    _historyWeightRepository.CreateCommand(historyWeight, connection.Connection);

                    connection.Commit();

                }
                catch (RepositoryException e)
                {
                    connection.Rollback();
                    throw new ServiceException("Erro ao tentar atualizar peso", e);
                }
                finally
                {
                    utils.CloseResources(connection.Connection);
                }
            }

            _logger.LogDebug("exit: void UpdateWeight(WeightLotDTO dto)");
        }
        /// <summary>
        /// Lot counterpart of UpdateAnimalWeight. It sets the lot's current weight, deletes the old
        /// lot weighing by historyLotWeight.Id and inserts a replacement tied to the same
        /// HistoryLotId, all in one transaction.
        /// </summary>
        public void UpdateLotWeight(HistoryLotWeight historyLotWeight)
        {
            _logger.LogDebug("enter in: void UpdateWeight(WeightLotDTO dto)");
            _logger.LogDebug("historyLotWeight: [{0}]", historyLotWeight);

            var historyWeight = new HistoryWeight
            {

                Weight = historyLotWeight.Weight,
                DateWeighing = historyLotWeight.DateWeighing,
                History = new HistoryLot
                {
                    InputType = InputTypeEnum.Lot
                }
            };
            ((HistoryLot)historyWeight.History).HistoryLotId = historyLotWeight.HistoryLotId;
            // Runs before the transaction opens, so a non-positive weight never touches the
            // database.
            this.ValidateSave(historyWeight);
            var utils = new UtilsRepository();
            using (var connection = utils.ReturnTransaction())
            {
                try
                {
                    // Only Id and Weight are filled on this Lot; that is all UpdateWeight
                    // receives.
                    var lot = new Lot();
                    lot.Id = historyLotWeight.LotId;
                    lot.Weight = historyLotWeight.Weight;
                    _lotRepository.UpdateWeight(lot, connection.Connection);
                    // Deletes the old weighing row and then inserts the replacement under the same
                    // transaction.
                    _historyWeightRepository.DeleteLotWeight(historyLotWeight.Id, connection.Connection);
                    _historyWeightRepository.CreateCommand(historyWeight, connection.Connection);

                    connection.Commit();
                }
                catch (RepositoryException e)
                {
                    connection.Rollback();
                    throw new ServiceException("Erro ao tentar atualizar peso", e);
                }
                finally
                {
                    utils.CloseResources(connection.Connection);
                }
            }
            _logger.LogDebug("exit: void UpdateWeight(WeightLotDTO dto)");
        }
        /// <summary>
        /// Returns one page of weighing history for the property. The inputType picks the animal or
        /// the lot query; lenght is the page size and start the offset, both passed through to the
        /// repository.
        /// </summary>
        public ICollection<HistoryWeight> List(string search, int lenght, long start, long propertyId, InputTypeEnum inputType)
        {
            _logger.LogDebug("enter in: Lot List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Starts as an empty list, so an input type other than Animal or Lot returns an empty
            // collection rather than null.
            ICollection<HistoryWeight> list = new List<HistoryWeight>();

            try
            {
                switch (inputType)
                {
                    case InputTypeEnum.Animal:
                        list = _historyWeightRepository.ListAnimal(search, lenght, start, propertyId);
                        break;
                    case InputTypeEnum.Lot:
                        list = _historyWeightRepository.ListLot(search, lenght, start, propertyId);
                        break;
                }
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar o histórico das pesagens. ", e);
            }

            _logger.LogDebug("exit: ICollection<HistoryWeight> List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("return: [{0}]", list);
            return list;
        }
        /// <summary>
        /// Builds the response for a paged data table. Draw is echoed back unchanged, Data holds
        /// the requested page, RecordsFiltered holds the total match count and PagesTotal holds the
        /// number of pages at the requested length.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId, InputTypeEnum inputType)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            DataTableResponseDTO dataTableResponseDTO = new DataTableResponseDTO()
            {
                Draw = dtRequest.Draw,
            };

            // A zero length is rejected because it is the divisor when PagesTotal is computed
            // below.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }


            try
            {
                dataTableResponseDTO.Data = this.List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId, inputType);

                // The cast assumes the repository returns a List<HistoryWeight>.
                if (dataTableResponseDTO.Data != null && ((List<HistoryWeight>)dataTableResponseDTO.Data).Count > 0)
                {
                    // The total is found by running the same search again with start 0 and
                    // int.MaxValue length and counting the rows. This only happens when the
                    // current page is non-empty.
                    dataTableResponseDTO.RecordsFiltered = this.List(dtRequest.Search, int.MaxValue, 0, propertyId, inputType).Count;
                }
                else
                {
                    // An empty page, for example a start past the last record, reports zero
                    // filtered records even if earlier pages have rows.
                    dataTableResponseDTO.RecordsFiltered = 0;
                }

                // Rounds the page count up. For example, 23 records at length 10 give 2.3, which
                // becomes 3 pages.
                dataTableResponseDTO.PagesTotal = Convert.ToInt32(Math.Ceiling(decimal.Divide(dataTableResponseDTO.RecordsFiltered, dtRequest.Length)));

            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Lot", e);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dataTableResponseDTO);
            return dataTableResponseDTO;
        }
        /// <summary>
        /// Loads one lot weighing by id; whatever the repository returns, including null, is passed
        /// back, and repository errors become ServiceException.
        /// </summary>
        public HistoryLotWeight GetLotWeight(long id)
        {
            HistoryLotWeight historyWeight = null;
            _logger.LogDebug("enter in: HistoryLotWeight GetLotWeight(long id, InputTypeEnum inputType)");
            _logger.LogDebug("id: [{0}]", id);
            try
            {
                historyWeight = _historyWeightRepository.GetLotWeightById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter HistoryLotWeight", e);
            }

            _logger.LogDebug("exit: HistoryLotWeight GetLotWeight(long id)");
            _logger.LogDebug("return: [{0}]", historyWeight);
            return historyWeight;
        }
        /// <summary>
        /// Loads one animal weighing by id, with the same null pass-through and error wrapping as
        /// GetLotWeight.
        /// </summary>
        public HistoryAnimalWeight GetAnimalWeight(long id)
        {
            HistoryAnimalWeight historyWeight = null;
            _logger.LogDebug("enter in: HistoryAnimalWeight GetAnimalWeight(long id)");
            _logger.LogDebug("id: [{0}]", id);
            try
            {
                historyWeight = _historyWeightRepository.GetAnimalWeightById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter HistoryAnimalWeight", e);
            }

            _logger.LogDebug("exit: HistoryAnimalWeight GetAnimalWeight(long id)");
            _logger.LogDebug("return: [{0}]", historyWeight);
            return historyWeight;
        }
        /// <summary>
        /// The weight must be strictly positive; zero and negative values raise the localized
        /// WeightMin error.
        /// </summary>
        private void ValidateSave(HistoryWeight historyWeight)
        {
            if(historyWeight.Weight <= 0)
            {
                throw new ValidationException(_localizer["HistoryWeight.WeightMin"]);
            }
        }
        /// <summary>
        /// TypeOption 1 requires an animal and TypeOption 2 requires a lot; any other option value
        /// passes without checks.
        /// </summary>
        private void ValidateReport(WeighingFilterReport filter)
        {
            if (filter.TypeOption == 1 && filter.Animal == null)
            {
                throw new ValidationException(_localizer["HistoryWeight.AnimalNotSelected"]);
            }

            if (filter.TypeOption == 2 && filter.Lot == null)
            {
                throw new ValidationException(_localizer["HistoryWeight.LotNotSelected"]);
            }
        }
        /// <summary>
        /// Turns the repository rows into monthly weighing counts split by gender. Each month maps
        /// to a two-item list with the male entry at index 0 and the female entry at index 1. It
        /// then walks month by month from beginDateTime up to now, adds zero entries for months
        /// with no rows, and keys the result 0, 1, 2 in chronological order.
        /// </summary>
        public IDictionary<long, List<WeighingIndicator>> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime)
        {
            _logger.LogDebug("enter in: IDictionary<long, List<WeighingIndicator>> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);

            // Intermediate map keyed by the first instant of each month; only months visited by
            // the later loop reach the returned dictionary.
            IDictionary<DateTime, List<WeighingIndicator>> auxDictionary = new Dictionary<DateTime, List<WeighingIndicator>>();
            IDictionary<long, List<WeighingIndicator>> dictionary = new Dictionary<long, List<WeighingIndicator>>();
            try
            {
                var weighingIndicators = this._historyWeightRepository.NumberOfWeightsByTime(propertyId, beginDateTime);

                DateTime date;
                foreach (var weighingIndicator in weighingIndicators)
                {
                    // Normalises every row to day 1, midnight, 1 ms, UTC. The loop below builds
                    // the same key, so lookups match whatever the day of the source row was.
                    date = new DateTime(weighingIndicator.Year, weighingIndicator.Month, 1, 0, 0, 0, 1, DateTimeKind.Utc);
                    if (auxDictionary.ContainsKey(date))
                    {
                        if (weighingIndicator.Gender == GenderEnum.Male)
                        {
                            // Index 0 is the male slot by construction. The first row of a month
                            // keeps the Qtd the repository returned, and each later row of the
                            // same gender adds exactly one.
                            auxDictionary[date].ElementAt(0).Qtd++;
                        }
                        else
                        {
                            // Every gender other than Male lands in the female slot at index 1.
                            auxDictionary[date].ElementAt(1).Qtd++;
                        }
                    }
                    else
                    {
                        // On the first row of a month, the row itself fills its own gender slot
                        // and a zero-count placeholder fills the other, keeping the male/female
                        // order.
                        auxDictionary[date] = new List<WeighingIndicator>();
                        if (weighingIndicator.Gender == GenderEnum.Male)
                        {
                            auxDictionary[date].Add(weighingIndicator);
                            auxDictionary[date].Add(new WeighingIndicator()
                            {
                                Gender = GenderEnum.Female,
                                Qtd = 0,
                                Month = weighingIndicator.Month,
                                Year = weighingIndicator.Year
                            });
                        }
                        else
                        {
                            auxDictionary[date].Add(new WeighingIndicator()
                            {
                                Gender = GenderEnum.Male,
                                Qtd = 0,
                                Month = weighingIndicator.Month,
                                Year = weighingIndicator.Year
                            });
                            auxDictionary[date].Add(weighingIndicator);

                        }
                    }
                }

                // Steps one month at a time while the date is not after now. With beginDateTime 15
                // January and now 10 March, January and February are visited but March is not,
                // because 15 March is later than now.
                for (var dateAux = beginDateTime; dateAux <= DateTime.Now; dateAux = dateAux.AddMonths(1))
                {
                    // Rebuilds the same month key as above, so months that already have data are
                    // found and not overwritten.
                    date = new DateTime(dateAux.Year, dateAux.Month, 1, 0, 0, 0, 1, DateTimeKind.Utc);
                    if (!auxDictionary.ContainsKey(date))
                    {
                        // A month without weighings gets a male and a female entry, both with Qtd
                        // 0, so every listed month has two entries.
                        auxDictionary[date] = new List<WeighingIndicator>();
                        var weighingIndicator = new WeighingIndicator()
                        {
                            Qtd = 0,
                            Month = dateAux.Month,
                            Year = dateAux.Year,
                            Gender = GenderEnum.Male
                        };
                        auxDictionary[date].Add(weighingIndicator);

                        weighingIndicator = new WeighingIndicator()
                        {
                            Qtd = 0,
                            Month = dateAux.Month,
                            Year = dateAux.Year,
                            Gender = GenderEnum.Female
                        };
                        auxDictionary[date].Add(weighingIndicator);
                    }
                    // The key is the count before insertion, so keys run 0, 1, 2 in month order.
                    dictionary[(long)dictionary.Count] = auxDictionary[date];
                }
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao obter a quantidade de pesagens realizadas em um periodo", e);
            }

            _logger.LogDebug("exit: IDictionary<long, WeighingIndicator> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", dictionary);
            return dictionary;
        }
        /// <summary>
        /// Returns the animal's weighings since beginDateTime as the repository returns them;
        /// repository errors become ServiceException.
        /// </summary>
        public ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId,DateTime beginDateTime)
        {
            _logger.LogDebug("enter in: ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId, DateTime beginDateTime)");
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);

            ICollection<WeighingIndicator> weighingIndicators;
            try
            {
                weighingIndicators = this._historyWeightRepository.GetAnimalWeightsByTime(animalId, beginDateTime);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar as pesagens de um animal dentro de um período.", e);
            }
            _logger.LogDebug("exit: ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", weighingIndicators);
            return weighingIndicators;
        }
        /// <summary>
        /// Converts the animal's weighings into changes between consecutive weighings, in
        /// repository order. The first entry always has weight 0 at the first date. Each later
        /// entry holds the current weight minus the previous one; for example, weights 300, 310 and
        /// 305 give 0, 10 and -5. No weighings give an empty list.
        /// </summary>
        public ICollection<WeighingIndicator> GetAnimalLossGainWeightByTime(long animalId, DateTime beginDateTime)
        {
            _logger.LogDebug("enter in: ICollection<WeighingIndicator> GetAnimalLossGainWeightByTime(long animalId, DateTime beginDateTime)");
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);

            ICollection<WeighingIndicator> weighingIndicators;
            ICollection<WeighingIndicator> resultado = new List<WeighingIndicator>();
            try
            {
                weighingIndicators = this._historyWeightRepository.GetAnimalWeightsByTime(animalId, beginDateTime);
                var listSize = weighingIndicators.Count;
                WeighingIndicator weighingIndicator = null;
                for (var i = 0; i < listSize; i++)
                {
                    if (i == 0)
                    {
                        weighingIndicator = new WeighingIndicator() { Weight = 0, DateTime = weighingIndicators.ElementAt(i).DateTime };
                        resultado.Add(weighingIndicator);
                    }
                    else
                    {
                        if (i != listSize)
                        {
                            weighingIndicator = new WeighingIndicator()
                            {
                                Weight = weighingIndicators.ElementAt(i).Weight - weighingIndicators.ElementAt(i - 1).Weight,
                                DateTime = weighingIndicators.ElementAt(i).DateTime
                            };
                            resultado.Add(weighingIndicator);
                        }
                    }
                }

            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os ganhos e perdas de peso dentro de um período.", e);
            }
            _logger.LogDebug("exit: ICollection<WeighingIndicator> GetAnimalLossGainWeightByTime(long animalId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", resultado);
            return resultado;
        }
        /// <summary>
        /// Validates that the filter names the animal or lot its option needs, then returns one
        /// page of report rows from the repository.
        /// </summary>
        public ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in:  ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start, long property)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<WeighingReportDTO> list = new List<WeighingReportDTO>();
            this.ValidateReport(filter);
            try
            {
                list = _historyWeightRepository.Report(filter, lenght, start, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar as pesagens", e);
            }
            _logger.LogDebug("exit: ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start, long property)");
            _logger.LogDebug("return: [{0}]", list);
            return list;
        }
        /// <summary>
        /// Validates the filter and fills in the display name of the selected animal or lot. It
        /// makes a localizer for the filter's language and renders the simplified report as Excel
        /// when downloadType equals the Excel enum value, or as PDF for any other value. It returns
        /// the bytes with a localized file name.
        /// </summary>
        public ReportFile DownloadReport(WeighingFilterReport filter, int downloadType, long propertyId)
        {
            _logger.LogDebug("enter in:  byte[] ReportInXls(WeighingFilterReport filter, int downloadType, long propertyId)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("downloadType: [{0}]", downloadType);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            byte[] byteInfo = null;
            MemoryStream mem = null;
            ReportFile reportFile = null;
            this.ValidateReport(filter);
            try
            {
                if (filter.TypeOption == 1)
                {
                    // ValidateReport has already ensured Animal is non-null for option 1; its
                    // NickName is overwritten with the stored description.
                    filter.Animal.NickName = _animalRepository.GetDescriptionById(filter.Animal.Id);
                }
                else if (filter.Lot != null)
                {
                    // For any other option, the lot name is refreshed only when a lot was
                    // supplied.
                    filter.Lot.Name = _lotRepository.GetNameById(filter.Lot.Id);
                }

                // new CultureInfo throws if Language is null or not a recognised culture name, and
                // that exception is not caught here.
                var localizer = _localizer.WithCulture(new CultureInfo(filter.Language)); ;

                //report excel
                if (downloadType == (int)DownloadTypeEnum.Excel)
                {
                    var excelCreation = new HistoryWeightReportExcel(localizer);
                    mem = excelCreation.CreateExcelDoc(_historyWeightRepository.SimplifiedReport(filter));
                }
                //report pdf
                else
                {
                    var reportPdfCreation = new HistoryWeightReportPdf(localizer, _historyWeightRepository, _propertyRepository);
                    mem = reportPdfCreation.CreateReport(_historyWeightRepository.SimplifiedReport(filter), filter, propertyId);
                }
                mem.Seek(0, SeekOrigin.Begin);
                // Copies the generated document into a byte array for the ReportFile.
                byteInfo = mem.ToArray();
                reportFile = new ReportFile();
                reportFile.Data = byteInfo;
                // The file name comes from the same culture-specific localizer as the report
                // content.
                reportFile.Name = localizer["report.title.weighingHistory"];


            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os animais em lote.", e);
            }

            _logger.LogDebug("exit: byte[] DownloadReport(WeighingFilterReport filter, int downloadType, long propertyId)");
            _logger.LogDebug("return: [{0}]", byteInfo);
            return reportFile;
        }
        /// <summary>
        /// Builds a single-series line chart of one animal's weighings. The title and subtitle come
        /// from the first row's animal code and nickname. Each row adds its weight as a point and
        /// its creation date as a category label. No rows raise a localized ValidationException.
        /// </summary>
        public LineChartDTO ChartByAnimal(long animalId, long propertyId)
        {
            _logger.LogDebug("enter in: LineChartDTO ChartByAnimal(long animalId, long propertyId)");
            _logger.LogDebug("animalId: [{0}]", animalId);

            LineChartDTO lineChartDTO = new LineChartDTO();
            lineChartDTO.Serie = new List<DataLineChartDTO>();
            lineChartDTO.Category = new List<String>();
            try
            {
                var dashboardOfHistoryWeightByPropertyDTO = _historyWeightRepository.ReportByAnimal(animalId, propertyId);
                if(dashboardOfHistoryWeightByPropertyDTO.Count > 0)
                {
                    long animalIdAux = 0;
                    foreach (var historyWeight in dashboardOfHistoryWeightByPropertyDTO)
                    {
                        // animalIdAux is 0 only until the first row sets it, so the series is
                        // created once, provided that animal's Id is non-zero.
                        if (animalIdAux == 0)
                        {
                            animalIdAux = ((HistoryAnimal)historyWeight.History).Animal.Id;
                            lineChartDTO.Title = ((HistoryAnimal)historyWeight.History).Animal.Code;
                            lineChartDTO.Subtitle = ((HistoryAnimal)historyWeight.History).Animal.NickName;

                            var dataLineChartDTO = new DataLineChartDTO();
                            dataLineChartDTO.Name = lineChartDTO.Title;
                            dataLineChartDTO.Data = new List<double>();
                            lineChartDTO.Serie.Add(dataLineChartDTO);
                        }
                        // Points always go to the first series, so weights and category labels
                        // stay aligned one to one.
                        lineChartDTO.Serie.FirstOrDefault().Data.Add(historyWeight.Weight);
                        // Uses the short date pattern of the current thread culture for the axis
                        // label.
                        lineChartDTO.Category.Add(historyWeight.History.CreatedDateTime.ToString("d"));
                    }
                }
                else
                {
                    // An animal with no weighings is reported as a validation error rather than
                    // returned as an empty chart.
                    throw new ValidationException(_localizer["AnimalChart.Weighing.NotFound"]);
                }
                
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao obter HistoryWeight", e);
            }

            _logger.LogDebug("exit: ICollection<DataLineChartDTO> ReportByAnimal(long animalId, long propertyId)");
            _logger.LogDebug("return: [{0}]", lineChartDTO);
            return lineChartDTO;
        }
    }
}
