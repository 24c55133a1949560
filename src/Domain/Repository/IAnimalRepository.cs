using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using Npgsql;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
public interface IAnimalRepository
    {
        Animal Create(Animal animal);
        Animal Update(Animal animal);
        /// <summary>
        /// Takes an open connection supplied by the caller, who keeps ownership of it.
        /// </summary>
        void UpdateWeight(Animal animal, NpgsqlConnection conn);

        Animal UpdateStatus(Animal animal);

        void DeleteDeviceFromAnimal(long DeviceId);
        void Delete(long id);

        /// <summary>
        /// Scoped by accountId, unlike the other lookups here, which scope by propertyId.
        /// </summary>
        Animal GetById(long id, long accountId);
        Animal GetByCode(string code, long propertyId);
        Animal GetByDeviceCode(string deviceCode, long propertyId);
        String GetDescriptionById(long Id);
        AnimalStatus GetStatusById(long id);

        /// <summary>
        /// limit and offset page the results. InLot is nullable, so null is a third state besides
        /// true and false.
        /// </summary>
        ICollection<Animal> List(string search, int limit, long offset, long propertyId, bool? InLot);

        /// <summary>
        /// Listagem de todos os animais de uma propriedade
        /// </summary>
        ICollection<Animal> List(long propertyId, long LotId);

        /// <summary>
        /// Listagem de animais de uma propriedade com filtro
        /// </summary>
        ICollection<Animal> GetAll(long propertyId, GenderEnum gender,DateTime? minDateBirth);

        /// <summary>
        /// Listagem de animais de uma propriedade que tem descrição
        /// </summary>
        ICollection<Animal> GetAllWithDescription(long propertyId);

        /// <summary>
        /// Listagem de animais de uma propriedade que tem descrição
        /// </summary>
        ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId);

        /// <summary>
        /// dateTrajectoryLimit is nullable, so the trajectory cutoff may be omitted.
        /// </summary>
        ICollection<Animal> GetAllGeolocationByPropertyId(long propertyId, DateTime? dateTrajectoryLimit);

        ICollection<Animal> GetByLot(long lotId, long propertyId);

        Animal GetByGeolocationId(long GeolocationId);

        /// <summary>
        /// lenght and start page the report, whereas SimplifiedReport returns every row.
        /// </summary>
        ICollection<Animal> Report(int lenght, long start, AnimalFilterReport filter);

        /// <summary>
        /// Recupera o total de nacimentos de cada subespécie em um determinado período
        /// </summary>
        ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year, long propertyId);

        /// <summary>
        /// Recupera a proporção de cada classificação de animal em uma propriedade
        /// </summary>
        ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId);

        /// <summary>
        /// Recupera a média de peso de cada classificação de animal em determinada propriedade.
        /// </summary>
        ICollection<AnimalIndicator> GetClassificationWeightAverage(long propertyId);

        /// <summary>
        /// Recupera a idade de todos os animais com sexo determinado 
        /// </summary>
        /// <returns>A idade em meses</returns>
        List<int> GetAnimalsAge(long propertyId, GenderEnum gender);

        /// <summary>
        /// Relatório de animais sem paginação - nomeado como simplificado
        /// </summary>
        ICollection<Animal> SimplifiedReport(AnimalFilterReport filter);

        bool VerifyExistDevice(string device, long AnimalId);

        /// <summary>
        /// Recupera a quantidade total de animais por sexo
        /// </summary>
        /// <returns><see cref="ICollection{LorveNo.Domain.DTO.DataPieChartDTO}"/></returns>
        ICollection<DataPieChartDTO> GetCountByGender(long propertyId);
        /// <summary>
        /// Recupera a quantidade total de animais por subespécie.
        /// </summary>
        /// <returns><see cref="ICollection{LorveNo.Domain.DTO.DataPieChartDTO}"/></returns>
        ICollection<DataPieChartDTO> GetCountBySubSpecies(long propertyId);
        /// <summary>
        /// Recupera a quantidade total de animais por pelagem.
        /// </summary>
        /// <returns><see cref="ICollection{LorveNo.Domain.DTO.DataPieChartDTO}"/></returns>
        ICollection<DataPieChartDTO> GetCountByPelages(long propertyId);
        /// <summary>
        /// Recupera a quantidade total de animais por Age.
        /// </summary>
        /// <returns><see cref="ICollection{LorveNo.Domain.DTO.DataPieChartDTO}"/></returns>
        ICollection<DataPieChartDTO> GetCountByAge(long propertyId);

        /// <summary>
        /// start and end are required here, unlike the nullable dates in the report filters.
        /// </summary>
        ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId);

        /// <summary>
        /// Same parameters as List(search, limit, offset, propertyId, InLot), and the same meaning
        /// for a null InLot.
        /// </summary>
        ICollection<Animal> ListForSelling(string search, int limit, long offset, long propertyId, bool? InLot);

        ICollection<Animal> ListForBuying(string search, int limit, long offset, long propertyId, bool? InLot);

        ICollection<Animal> ListForSlaughter(string search, int limit, long offset, long propertyId, bool? InLot);

    }
}
