/*
 * Declares the service contract for Animal records. Create, update and delete take the acting
 * User, and reads are scoped by a property id or an account id. The contract also covers paged and
 * DataTable listings, lot membership, report pages and file downloads, dashboard indicators and
 * chart counts, group creation and geolocation history. Several list methods share three nullable
 * filters: InLot, BuySale and Slaughtered.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO;
using System;
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Services
{
    public interface IAnimalService
    {
        Animal Create(Animal animal, User user);

        Animal Update(Animal animal, User user);

        /// <summary>
        /// Delete takes an account id and the acting User as well as the animal id.
        /// </summary>
        void Delete(long id, long accountId, User user);

        ICollection<DataPieChartDTO> GetCountByGender(long propertyId);

        Animal GetById(long id, long accountId);

        Animal GetByCode(string code, long propertyId);

        Animal GetByDeviceCode(string deviceCode, long propertyId);

        /// <summary>
        /// lenght and start page the search, and the three nullable filters match those of
        /// ListDataTable.
        /// </summary>
        ICollection<Animal> List(string search, int lenght, long start, long propertyId, bool? InLot, byte? BuySale, bool? Slaughtered);

        ICollection<Animal> GetAll(long propertyId, GenderEnum gender, DateTime? minDateBirth);

        ICollection<Animal> GetAllWithDescription(long propertyId);

        ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId);

        ICollection<Animal> GetAnimalsWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime);

        ICollection<Animal> GetByLot(long lotId, long propertyId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId, bool? InLot, byte? BuySale, bool? Slaughtered);

        ICollection<Animal> ListDataTableByLot(long propertyId, long LotId);


        ICollection<Animal> Report(AnimalFilterReport filter, int lenght, long start);

        /// <summary>
        /// downloadType is an int whose values are defined outside this interface, and the result
        /// is a ReportFile.
        /// </summary>
        ReportFile DownloadReport(AnimalFilterReport filter, int downloadType);


        ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year, long propertyId);

        ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId);

        IDictionary<string, double> GetClassificationWeightAverage(long propertyId, int gender);

        List<int> GetAnimalAge(int gender, long propertyId);

        /// <summary>
        /// Takes a quantity, a single Animal and the acting User, and returns an int.
        /// </summary>
        int CreateGroup(int quantity, Animal animal, User user);

        ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId);

        ICollection<DataPieChartDTO> GetCountBySubSpecies(long propertyId);

        ICollection<DataPieChartDTO> GetCountByPelages(long propertyId);

        ICollection<DataPieChartDTO> GetCountByAge(long propertyId);
    }
}
