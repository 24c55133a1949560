/*
 * Service-layer logic for cattle records: it validates and stores animals, records status history
 * and audit entries on writes, and passes reads, paged lists, dashboard figures and report
 * downloads through to the repositories. Writes run ValidateSave first, then the repository call,
 * then a status-history entry through the history service, then an audit-log row, in that order.
 * Each repository failure surfaces as a RepositoryException and is rethrown as a ServiceException
 * with a Portuguese message. ValidationException is not caught here, so it reaches the caller
 * unchanged. CreateGroup is the exception: it logs and skips failed inserts instead of stopping.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Report.Excel;
using LorveNo.Domain.Report.Pdf;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Date;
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
    /// One instance holds only the injected dependencies below, so its methods keep no state
    /// between calls apart from what the repositories store.
    /// </summary>
    public class AnimalService : BaseService, IAnimalService
    {
        /// <summary>
        /// Each public method writes debug entries on entry and exit, with its arguments and return
        /// value, through this logger.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IAnimalRepository _animalRepository;
        private readonly IUserRepository _userRepository;
        private readonly IClassificationRepository _classificationRepository;
        private readonly ILotRepository _lotRepository;
        private readonly IPropertyRepository _propertyRepository;
        /// <summary>
        /// Resolves the keys of validation messages and report labels; DownloadReport switches it
        /// to the report's language.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;
        /// <summary>
        /// Status history is written through this service rather than a repository, so any rules it
        /// applies to history entries also apply to entries made here.
        /// </summary>
        private readonly IHistoryAnimalStatusService _historyAnimalStatusService;
        private readonly IHistoryWeightRepository _historyWeightRepository;
        /// <summary>
        /// Create, CreateGroup, Update and Delete each add a row here, tagged with the owning
        /// property's id and an action string.
        /// </summary>
        private readonly IAuditLogRepository _auditLogRepository;
        /// <summary>
        /// All dependencies come in through the constructor and are stored as they are; nothing is
        /// checked for null.
        /// </summary>
        public AnimalService(ILogger<AnimalService> logger
        , IHistoryAnimalStatusService historyAnimalStatusService
        , IAnimalRepository animalRepository
        , IUserRepository userRepository
        , IStringLocalizer<ServiceResource> localizer
        , IPropertyRepository propertyRepository
        , ILotRepository lotRepository
        , IClassificationRepository classificationRepository
        , IHistoryWeightRepository historyWeightRepository
        , IAuditLogRepository auditLogRepository
        )
        {
            _logger = logger;
            _userRepository = userRepository;
            _animalRepository = animalRepository;
            _localizer = localizer;
            _historyAnimalStatusService = historyAnimalStatusService;
            _propertyRepository = propertyRepository;
            _lotRepository = lotRepository;
            _classificationRepository = classificationRepository;
            _historyWeightRepository = historyWeightRepository;
            _auditLogRepository = auditLogRepository;
        }

        /// <summary>
        /// Saves a new animal and always adds one status-history entry and one audit row for it. If
        /// validation fails, nothing is written. If a repository call fails part way, earlier steps
        /// are not undone here.
        /// </summary>
        public Animal Create(Animal animal, User user)
        {
            _logger.LogDebug("enter in: {0}", "Animal Create(Animal animal, User user)");
            _logger.LogDebug("animal: [{0}]", animal);
            _logger.LogDebug("user: [{0}]", user);
            try
            {
                // Runs before any write. A ValidationException stops the method before the animal,
                // the history or the audit row is stored.
                ValidateSave(animal);
                _animalRepository.Create(animal);

                // The history links to the animal twice: once on the status record and once on the
                // inner HistoryAnimal, reached through a cast because History is typed more
                // generally. The user is loaded by username, while the audit row below uses the
                // passed user object directly.
                var history = new HistoryAnimalStatus()
                {
                    History = new HistoryAnimal()
                    {
                        User = _userRepository.GetByUsername(user.Username),//recupera usuário a partir do login
                        HistoryType = HistoryTypeEnum.Status,
                        InputType = InputTypeEnum.Animal
                    },
                    Animal = animal
                };
                ((HistoryAnimal)history.History).Animal = animal;
                // Runs after the animal has been created, so the history refers to an animal the
                // repository has already stored.
                _historyAnimalStatusService.Create(history);
                // animal.Property is non-null here because ValidateSave has already rejected a
                // null property.
                _auditLogRepository.Create(new AuditLog(user, animal.Property.Id, "Animal", user.Id, "ANIMAL_CREATED"));

            }
            catch (RepositoryException ex)
            {
                // Only repository failures are wrapped. Validation errors and other exceptions
                // pass through unchanged.
                throw new ServiceException("Erro ao tentar criar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "Animal Create(Animal animal, User user)");
            _logger.LogDebug("return: [{0}]", animal);
            return animal;
        }

        /// <summary>
        /// Inserts up to quantity animals from one template and returns how many inserts succeeded.
        /// A failed insert is logged and skipped, so the result can be below quantity. With
        /// quantity 0 or less the loop does nothing, but an audit row is still written.
        /// </summary>
        public int CreateGroup(int quantity, Animal animal, User user)
        {
            _logger.LogDebug("enter in: {0}", "int CreateGroup(int quantity, Animal animal, User user)");
            _logger.LogDebug("quantity: [{0}]", quantity);
            _logger.LogDebug("animal: [{0}]", animal);
            _logger.LogDebug("user: [{0}]", user);

            // Computed once before the loop, so every nickname in the batch shares the same
            // timestamp suffix.
            var dateNow = DateTimeUtil.FormatToString(System.DateTime.Now, "ddMMyyyyHHmmss");
            var qty = 0;
            // ValidateSave is not called in this loop; each pass goes straight to the repository
            // with the shared animal object.
            for (var i = 0; i < quantity; i++)
            {
                try
                {
                    // The nickname is overwritten on the same instance each pass. For quantity 3
                    // with timestamp suffix T, the nicknames are "B1"+T, "B2"+T and "B3"+T.
                    animal.NickName = "B" + (i + 1) + dateNow;
                    // The same animal object is passed on every iteration; only its NickName
                    // differs between calls.
                    _animalRepository.Create(animal);

                    var history = new HistoryAnimalStatus()
                    {
                        History = new HistoryAnimal()
                        {
                            User = _userRepository.GetByUsername(user.Username),//recupera usuário a partir do login
                            HistoryType = HistoryTypeEnum.Status,
                            InputType = InputTypeEnum.Animal
                        },
                        Animal = animal
                    };
                    ((HistoryAnimal)history.History).Animal = animal;
                    _historyAnimalStatusService.Create(history);
                    // Counted only after both the insert and its history entry succeed; a failure
                    // in either skips this increment.
                    qty++;
                }
                catch (RepositoryException ex)
                {
                    // Swallows the repository error so that the remaining iterations still run;
                    // the caller learns of failures only through the lower return value.
                    _logger.LogDebug("error: [{0}]", ex.Message);
                }
            }
            // Written once for the whole batch, outside any try. A repository failure here is not
            // wrapped in a ServiceException.
            _auditLogRepository.Create(new AuditLog(user, animal.Property.Id, "Animal", user.Id, "ANIMAL_GROUP_CREATED"));

            _logger.LogDebug("exit:{0}", "int CreateGroup(int quantity, Animal animal)");
            _logger.LogDebug("return: [{0}]", animal);
            // Returns the success count, not the animal, although the debug line above logs the
            // animal.
            return qty;
        }

        /// <summary>
        /// Saves changes to an existing animal. A status-history entry is added only when the
        /// status id differs from the stored one. The audit row is written on every successful
        /// update.
        /// </summary>
        public Animal Update(Animal animal, User user)
        {
            _logger.LogDebug("enter in: {0}", "Animal Update(Animal animal, User user)");
            _logger.LogDebug("animal: [{0}]", animal);
            _logger.LogDebug("user: [{0}]", user);
            try
            {
                ValidateSave(animal);
                // Read before the update, so it still holds the stored status. Reading it
                // afterward would return the new status and hide the change.
                var oldAnimalStatus = _animalRepository.GetStatusById(animal.Id);
                _animalRepository.Update(animal);

                // Compares ids only. If the stored status is A and the incoming status is B, a
                // history entry is created; if both are A, none is created.
                if (oldAnimalStatus.Id != animal.AnimalStatus.Id)
                {
                    var history = new HistoryAnimalStatus();
                    history.History = new HistoryAnimal();
                    history.History.User = _userRepository.GetByUsername(user.Username);//recupera usuário a partir do login
                    history.History.HistoryType = HistoryTypeEnum.Status;
                    history.History.InputType = InputTypeEnum.Animal;
                    history.Animal = animal;
                    ((HistoryAnimal)history.History).Animal = animal;
                    _historyAnimalStatusService.Create(history);
                }

                // Written whether or not the status changed.
                _auditLogRepository.Create(new AuditLog(user, animal.Property.Id, "Animal", user.Id, "ANIMAL_UPDATED"));

            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "Animal Create(Animal animal, User user)");
            _logger.LogDebug("return: [{0}]", animal);
            return animal;
        }

        /// <summary>
        /// Deletes only when the id is found within the given account. An unknown id, or one
        /// belonging to another account, returns silently with no delete and no audit row.
        /// </summary>
        public void Delete(long id,long accountId, User user)
        {
            _logger.LogDebug("enter in: {0}", "void Delete(long id, long accountId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("accountId: [{0}]", accountId);
            try
            {
                // The account-scoped lookup acts as the ownership check, and it also supplies the
                // property id the audit row needs.
                Animal animal = _animalRepository.GetById(id,accountId);
                if (animal != null)
                {
                    // The delete itself takes only the id; the account check is done by the lookup
                    // above.
                    _animalRepository.Delete(id);
                    _auditLogRepository.Create(new AuditLog(user, animal.Property.Id, "Animal", user.Id, "ANIMAL_DELETED"));
                }

            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar excluir Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Thin wrapper: the repository's result, including null when nothing matches, is returned
        /// as is, with only the exception type translated.
        /// </summary>
        public Animal GetById(long id, long accountId)
        {
            _logger.LogDebug("enter in: {0}", "Animal GetById(long id, long accountId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("accountId: [{0}]", accountId);
            Animal ret = null;
            try
            {
                ret = _animalRepository.GetById(id, accountId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "Animal GetById(long id)");
            _logger.LogDebug("return: [{0}]", ret);
            return ret;
        }

        /// <summary>
        /// Code lookup scoped to one property; ValidateSave uses the same repository call to
        /// enforce code uniqueness within a property.
        /// </summary>
        public Animal GetByCode(string code, long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "Animal GetByCode(string code, long propertyId)");
            _logger.LogDebug("code: [{0}]", code);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            Animal ret = null;
            try
            {
                ret = _animalRepository.GetByCode(code, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "Animal GetByCode(string code, long propertyId)");
            _logger.LogDebug("return: [{0}]", ret);
            return ret;
        }

        /// <summary>
        /// Finds the animal carrying the device with this code within the property; the
        /// repository's result is returned unchanged.
        /// </summary>
        public Animal GetByDeviceCode(string deviceCode, long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "Animal GetByDeviceCode(string deviceCode, long propertyId)");
            _logger.LogDebug("deviceCode: [{0}]", deviceCode);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            Animal animal = null;
            try
            {
                animal = _animalRepository.GetByDeviceCode(deviceCode, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "Animal GetByDeviceCode(string deviceCode)");
            _logger.LogDebug("return: [{0}]", animal);
            return animal;
        }

        /// <summary>
        /// Gender and the optional minimum birth date are passed straight to the repository; any
        /// filtering on them is done there.
        /// </summary>
        public ICollection<Animal> GetAll(long propertyId, GenderEnum gender, DateTime? minDateBirth)
        {
            _logger.LogDebug("enter in: {0}", "Animal GetAll(long propertyId, GenderEnum gender, DateTime minDateBirth)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("gender: [{0}]", gender);
            _logger.LogDebug("minDateBirth: [{0}]", minDateBirth);
            // This empty list is replaced by the repository result on success and is never
            // returned on failure, because the catch rethrows.
            ICollection<Animal> animals = new List<Animal>();
            try
            {
                animals = _animalRepository.GetAll(propertyId, gender, minDateBirth);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Animal> GetAll(long propertyId, GenderEnum gender, DateTime minDateBirth)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }

        public ICollection<Animal> GetAllWithDescription(long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "ICollection<Animal> GetAllWithDescription(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Animal> animals = new List<Animal>();
            try
            {
                animals = _animalRepository.GetAllWithDescription(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Animal> GetAllWithDescription(long propertyId)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }

        public ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Animal> animals = new List<Animal>();
            try
            {
                animals = _animalRepository.GetAllWithDescriptionAndWeight(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }

        /// <summary>
        /// Reads through the weight-history repository instead of the animal repository, since the
        /// two-weight condition depends on weighing records from beginDateTime onward.
        /// </summary>
        public ICollection<Animal> GetAnimalsWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime)
        {
            _logger.LogDebug("enter in: {0}", "ICollection<Animal> GetAnimalsWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);
            ICollection<Animal> animals = new List<Animal>();
            try
            {
                animals = _historyWeightRepository.GetAnimalWithTwoOrMoreWeights(propertyId, beginDateTime);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Animal> GetAnimalsWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", animals);

            return animals;
        }

        public ICollection<Animal> GetByLot(long lotId, long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "ICollection<Animal> GetByLot(long lotId, long propertyId)");
            _logger.LogDebug("lotId: [{0}]", lotId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Animal> animals = new List<Animal>();
            try
            {
                animals = _animalRepository.GetByLot(lotId, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Animal> GetByLot(long lotId, long propertyId)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }
        /// <summary>
        /// Widens the requested range to whole days before querying geolocation points for one
        /// animal in a property.
        /// </summary>
        public ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId)");
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("end: [{0}]", end);
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Geolocation> geolocations = new List<Geolocation>();
            try
            {
                // Drops the time of day from start, so points from the very beginning of the start
                // day are included.
                var startDate = start.Date + new TimeSpan(00, 00, 00);
                // Moves end to 23:59:59 on its day. A start and end on the same day D therefore
                // cover all of D from midnight to 23:59:59.
                var endDate = end.Date + new TimeSpan(23, 59, 59);
                geolocations = _animalRepository.GetGeoLocations(startDate, endDate, animalId, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId)");
            _logger.LogDebug("return: [{0}]", geolocations);
            return geolocations;
        }

        /// <summary>
        /// Picks one of four repository listings from BuySale and Slaughtered. All four receive the
        /// same search text, page size, offset, property and lot filter.
        /// </summary>
        public ICollection<Animal> List(string search, int lenght, long start, long propertyId, bool? InLot, byte? BuySale, bool? Slaughtered)
        {
            _logger.LogDebug("enter in: {0}", "Animal List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("InLot: [{0}]", InLot);
            _logger.LogDebug("BuySale: [{0}]", BuySale);

            ICollection<Animal> arrayAnimal = new List<Animal>();
            try
            {
                // A null BuySale means an ordinary listing; Slaughtered is ignored in this case.
                if (BuySale == null)
                {
                    arrayAnimal = _animalRepository.List(search, lenght, start, propertyId, InLot);
                }
                else
                {
                    // Only the value 1 counts as selling. Any other non-null value, such as 0 or
                    // 2, goes to the buying list.
                    if (BuySale == 1)
                    {
                        // Slaughtered works only as a null check: a value of false still chooses
                        // the slaughter list, just as true does.
                        if (Slaughtered == null)
                        {
                            arrayAnimal = _animalRepository.ListForSelling(search, lenght, start, propertyId, InLot);
                        }
                        else
                        {
                            arrayAnimal = _animalRepository.ListForSlaughter(search, lenght, start, propertyId, InLot);
                        }
                    }
                    else
                    {
                        // Reached for every non-null BuySale other than 1.
                        arrayAnimal = _animalRepository.ListForBuying(search, lenght, start, propertyId, InLot);
                    }
                }

            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Animal> List(string search, int lenght, long start, long propertyId, bool? InLot)");
            _logger.LogDebug("return: [{0}]", arrayAnimal);
            return arrayAnimal;
        }
       
        /// <summary>
        /// Builds a paged response for a data-table widget: the rows come from List, and the total
        /// and page count come from the first row.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId, bool? InLot, byte? BuySale, bool? Slaughtered)
        {
            _logger.LogDebug("enter in: {0}", "DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            DataTableResponseDTO dataTableResponse = new DataTableResponseDTO();
            // Draw is copied back first so that the response matches the request that produced it.
            dataTableResponse.Draw = dtRequest.Draw;
            // A zero page length is rejected before the query runs, which also keeps the
            // page-count division below from dividing by zero.
            if (dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);

            try
            {
                // Called in-process, so a RepositoryException inside List has already become a
                // ServiceException, and the catch below does not see it.
                dataTableResponse.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId, InLot,BuySale,Slaughtered);
                if (dataTableResponse.Data != null && dataTableResponse.Data.Count > 0)
                {
                    // The total number of matches is read from the Count property of the first
                    // returned animal, not from the size of the page.
                    dataTableResponse.RecordsFiltered = dataTableResponse.Data[0].Count;
                }
                else
                {
                    dataTableResponse.RecordsFiltered = 0;
                }
                // Rounds up so that a partial last page counts as a page: 45 matches with length
                // 10 gives 4.5, then 5 pages. With no rows the result is 0 pages.
                dataTableResponse.PagesTotal = Convert.ToInt32(Math.Ceiling(((double)dataTableResponse.RecordsFiltered / (double)dtRequest.Length)));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dataTableResponse);
            return dataTableResponse;
        }

        /// <summary>
        /// Despite its name, it returns a plain collection of the lot's animals with no paging or
        /// draw counter.
        /// </summary>
        public ICollection<Animal> ListDataTableByLot(long propertyId, long LotId)
        {
            _logger.LogDebug("enter in: {0}", "DataTableResponseDTO ListDataTableByLot(DataTableRequestDTO dtRequest, long propertyId, long LotId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("LotId: [{0}]", LotId);
            ICollection<Animal> dataTableResponse;
            try
            {
                // Uses the overload of List that takes a property and a lot id rather than search
                // and paging arguments.
                dataTableResponse = _animalRepository.List(propertyId, LotId);

            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "DataTableResponse ListDataTableByLot(DataTableRequestDTO dtRequest, long propertyId, long LotId)");

            return dataTableResponse;
        }

        /// <summary>
        /// Paged report query: the filter, page size and offset are handed to the repository, which
        /// builds the actual criteria.
        /// </summary>
        public ICollection<Animal> Report(AnimalFilterReport filter, int lenght, long start)
        {
            _logger.LogDebug("enter in: { 0}", " ICollection<Animal> Report(AnimalFilterReport filter, int lenght, long start)");
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            ICollection<Animal> arrayAnimal = new List<Animal>();
            try
            {
                // The repository takes its arguments in a different order from this method:
                // length, start, then filter.
                arrayAnimal = _animalRepository.Report(lenght, start, filter);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Animal", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<Animal> Report(AnimalFilterReport filter, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", arrayAnimal);
            return arrayAnimal;
        }
        /// <summary>
        /// Produces a downloadable report in the filter's language: an Excel file when downloadType
        /// equals the Excel enum value, and a PDF for any other value.
        /// </summary>
        public ReportFile DownloadReport(AnimalFilterReport filter, int downloadType)
        {
            _logger.LogDebug("enter in: { 0}", " byte[] DownloadReport(AnimalFilterReport filter, int downloadType)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("downloadType: [{0}]", downloadType);
            byte[] bytes = null;
            MemoryStream stream = null;
            ReportFile file = null;
            try
            {
                // The language string must name a culture; CultureInfo throws for unknown names,
                // and that exception is not a RepositoryException, so it is not wrapped.
                var localizer = _localizer.WithCulture(new CultureInfo(filter.Language));
                // Both branches load the same simplified data from the repository; only the
                // renderer differs.
                if (downloadType == (int)DownloadTypeEnum.Excel)
                {
                    var report = new AnimalReportExcel(localizer);
                    stream = report.CreateExcelDoc(_animalRepository.SimplifiedReport(filter));
                }
                else
                {
                    // The PDF builder also receives the property and lot repositories, so it can
                    // run its own lookups while rendering.
                    var pdfHelper = new AnimalReportPdf(localizer,_propertyRepository,_lotRepository);
                    stream = pdfHelper.CreateReport(_animalRepository.SimplifiedReport(filter), filter);
                }
                // The stream is rewound before it is turned into the byte array returned in the
                // file.
                stream.Seek(0, SeekOrigin.Begin);
                bytes = stream.ToArray();
            // The file name is the localized report title in the requested language, not a fixed
            // name.
            file = new ReportFile { Data = bytes, Name = localizer["report.title.animals"] };
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar os animais.", ex);
            }
            _logger.LogDebug("exit: {0}", "byte[] DownloadReport(AnimalFilterReport filter, int downloadType)");
            _logger.LogDebug("return: [{0}]", bytes);
            return file;
        }

        /// <summary>
        /// The pie-chart count methods are unlogged pass-throughs that return the repository result
        /// as is. Only a repository failure changes the outcome, by becoming a ServiceException.
        /// </summary>
        public ICollection<DataPieChartDTO> GetCountByGender(long propertyId)
        {
            ICollection<DataPieChartDTO> result = null;
            try
            {
                result = _animalRepository.GetCountByGender(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter dados", ex);
            }
            return result;
        }

        public ICollection<DataPieChartDTO> GetCountBySubSpecies(long propertyId)
        {
            ICollection<DataPieChartDTO> result = null;
            try
            {
                result = _animalRepository.GetCountBySubSpecies(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter dados", ex);
            }
            return result;
        }

        public ICollection<DataPieChartDTO> GetCountByPelages(long propertyId)
        {
            ICollection<DataPieChartDTO> result = null;
            try
            {
                result = _animalRepository.GetCountByPelages(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter dados", ex);
            }
            return result;
        }

        public ICollection<DataPieChartDTO> GetCountByAge(long propertyId)
        {
            ICollection<DataPieChartDTO> result = null;
            try
            {
                result = _animalRepository.GetCountByAge(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter dados", ex);
            }
            return result;
        }

        //Dashboard
        public ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId)
        {
            // Dashboard figure: the classification mix of the property's animals, returned exactly
            // as the repository computes it.
            _logger.LogDebug("enter in: {0}", "ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<AnimalIndicator> indicators;
            try
            {
                indicators = _animalRepository.GetAnimalClassificationProportion(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro pra obter a quantidade classes de animais presentes na propriedade", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId)");
            _logger.LogDebug("return: [{0}]", indicators);
            return indicators;
        }

        /// <summary>
        /// Returns a map from classification label to average weight. Every known classification
        /// appears, with 0 where the property has no weight data.
        /// </summary>
        public IDictionary<string, double> GetClassificationWeightAverage(long propertyId, int gender)
        {
            _logger.LogDebug("enter in: {0}", "IDictionary<string, double> GetClassificationWeightAverage(long propertyId, int gender)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("gender: [{0}]", gender);
            IDictionary<string, double> result = new Dictionary<string, double>();
            try
            {
                ICollection<AnimalIndicator> indicator;
                ICollection<Classification> classification;
                // A gender of 0 or below means all classifications; a positive value limits the
                // keys to classifications of that gender.
                if (gender > 0)
                {
                    // The number is converted through its string form. Enum.Parse accepts numeric
                    // strings, so a number with no named GenderEnum member still parses.
                    classification = _classificationRepository.GetAllByGender((GenderEnum)Enum.Parse(typeof(GenderEnum), gender.ToString()));
                }
                else
                {
                    classification = _classificationRepository.GetAll();
                }

                // The averages are fetched for the whole property whatever the gender, so the
                // gender acts only through the set of keys built below.
                indicator = _animalRepository.GetClassificationWeightAverage(propertyId);

                // Seeds every label with 0, so classifications with no animals still show in the
                // chart. Labels that repeat collapse into one key.
                foreach (var item in classification)
                {
                    result[item.Label] = 0;
                }
                // With classifications A and B and an indicator for A at 350, the result is {A:
                // 350, B: 0}.
                foreach (var item in indicator)
                {
                    // Averages whose label is not among the seeded classifications, for example a
                    // different gender, are dropped instead of added.
                    if (result.ContainsKey(item.Classification.Label))
                    {
                        result[item.Classification.Label] = item.WeightAvg;
                    }
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro pra obter a média de peso das classes de animais presentes na propriedade", ex);
            }
            _logger.LogDebug("exit: {0}", "IDictionary<string, double> GetClassificationWeightAverage(long propertyId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        public List<int> GetAnimalAge(int gender, long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "List<int> GetAnimalAge(int gender, long propertyId)");
            _logger.LogDebug("gender: [{0}]", gender);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            List<int> ages;
            try
            {
                // Unlike GetClassificationWeightAverage, every gender value is parsed and passed
                // on here, including 0; there is no "all genders" branch.
                ages = _animalRepository.GetAnimalsAge(propertyId, (GenderEnum)Enum.Parse(typeof(GenderEnum), gender.ToString()));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter idade dos animais", ex);
            }
            _logger.LogDebug("exit: {0}", "List<int> GetAnimalAge(int gender, long propertyId)");
            _logger.LogDebug("return: [{0}]", ages);
            return ages;
        }

        public ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year, long propertyId)
        {
            _logger.LogDebug("enter in: {0}", "ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year, long propertyId)");
            _logger.LogDebug("month: [{0}]", month);
            _logger.LogDebug("year: [{0}]", year);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<AnimalIndicator> result;
            try
            {
                // Month and year may be null and are forwarded unchanged; the repository decides
                // what a missing month or year selects.
                result = _animalRepository.GetBirthDeathIndicators(month, year, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao obter indicadores de nascimento e falecimento", ex);
            }
            _logger.LogDebug("exit: {0}", "ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year, long propertyId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }
        #region Private
        /// <summary>
        /// Rejects an animal that cannot be saved by throwing a ValidationException with a
        /// localized message, stopping at the first failed rule. It also trims the code as a side
        /// effect. The order of checks matters, because later checks dereference values that
        /// earlier checks guarantee.
        /// </summary>
        private void ValidateSave(Animal animal)
        {
            // Must come first: the code lookup and the parent lookups below read Property.Id and
            // Property.Account.Id.
            if (animal.Property == null)
                throw new ValidationException(_localizer["Animal.PropertyNull"]);

            // Compares against today's date at midnight, so any birth date up to and including
            // today passes.
            if (animal.DateBirth != null && animal.DateBirth > System.DateTime.Now.Date)
                throw new ValidationException(_localizer["Animal.BirthGreaterThanNow"]);

            // Whitespace-only codes are not empty by this test; they pass here and are trimmed
            // further below.
            if (string.IsNullOrEmpty(animal.Code))
                throw new ValidationException(_localizer["Animal.CodeEmpty"]);

            // Uniqueness is scoped to the property; the same code may exist on another property.
            var existByCode = _animalRepository.GetByCode(animal.Code, animal.Property.Id);
            // Matching its own id lets an update keep its unchanged code, while any other animal
            // with the code blocks the save.
            if (existByCode != null && existByCode.Id != animal.Id)
                throw new ValidationException(_localizer["Animal.CodeAlreadyUsed"]);

            // Trimming happens after the uniqueness lookup, so that lookup used the code as
            // received.
            animal.Code = animal.Code.Trim();

            // Lifted nullable comparison: if either date is null, the comparison is false and the
            // check passes.
            if (animal.DateCastrate != null && animal.DateBirth != null && animal.DateCastrate < animal.DateBirth)
                throw new ValidationException(_localizer["Animal.CastrateLessThanBirth"]);

            if (animal.DateWeaning != null && animal.DateBirth != null && animal.DateWeaning < animal.DateBirth)
                throw new ValidationException(_localizer["Animal.WeaningLessThanBirth"]);

            // The parent checks load the referenced animal again from the repository, scoped to
            // the property's account, rather than trusting the fields on animal.Mother.
            if (animal.Mother != null)
            {
                // Blocks self-parenting before the repository is called.
                if (animal.Mother.Id == animal.Id)
                {
                    throw new ValidationException(_localizer["Animal.MotherHimself"]);
                }
                // The loaded record supplies the mother's own mother, gender and birth date for
                // the checks below.
                var motherTemp = _animalRepository.GetById(animal.Mother.Id, animal.Property.Account.Id);
                // Catches only a direct two-animal cycle, where the chosen mother has this animal
                // as her mother; longer chains are not walked.
                if (motherTemp.Mother != null && animal.Id == motherTemp.Mother.Id)
                {
                    throw new ValidationException(_localizer["Animal.MotherYourDaughter"]);
                }
                // The father branch below applies the same rules, but with Male and the father
                // link.
                if (motherTemp.Gender != GenderEnum.Female)
                {
                    throw new ValidationException(_localizer["Animal.MotherShouldBeFemale"]);
                }
                // Blocks a mother born on the same day as the offspring or later. If either birth
                // date is null, the comparison is false and the check passes.
                if (motherTemp.DateBirth >= animal.DateBirth)
                {
                    throw new ValidationException(_localizer["Animal.MotherYoungerThanSon"]);
                }
            }

            // Same sequence as the mother branch: self-reference, a direct cycle, gender, then
            // birth order.
            if (animal.Father != null)
            {
                if (animal.Father.Id == animal.Id)
                {
                    throw new ValidationException(_localizer["Animal.FatherHimself"]);
                }

                // Scoped to the same account as the mother lookup, using the property's Account
                // id.
                var fatherTemp = _animalRepository.GetById(animal.Father.Id, animal.Property.Account.Id);
                if (fatherTemp.Father != null && animal.Id == fatherTemp.Father.Id)
                {
                    throw new ValidationException(_localizer["Animal.FatherYourSon"]);
                }

                if (fatherTemp.Gender != GenderEnum.Male)
                {
                    throw new ValidationException(_localizer["Animal.FatherShouldBeMale"]);
                }
                // Equal birth dates fail as well, since the father must be strictly older.
                if (fatherTemp.DateBirth >= animal.DateBirth)
                {
                    throw new ValidationException(_localizer["Animal.FatherYoungerThanSon"]);
                }
            }
            // Runs last and only when the device has a non-empty code. The repository is given
            // this animal's id, so a device already assigned to this same animal does not block
            // the save.
            if (animal.Device != null && !string.IsNullOrEmpty(animal.Device.Code) && _animalRepository.VerifyExistDevice(animal.Device.Code, animal.Id))
                throw new ValidationException(_localizer["Animal.DeviceUsed"]);
        }
        #endregion Private
    }
}
