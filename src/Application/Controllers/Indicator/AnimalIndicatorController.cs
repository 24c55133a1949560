using System.Collections.Generic;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers.Indicator
{
    [Authorize]
    [Route("api/[controller]")]
    public class AnimalIndicatorController : BaseController
    {
        private readonly IAnimalService _animalService;

        public AnimalIndicatorController(IAnimalService animalService)
        {
            _animalService = animalService;
        }

        /// <summary>
        /// Retorna número de Animais por Classificação
        /// </summary>
        /// <returns></returns>
        [HttpGet("proportion")]
        public ICollection<AnimalIndicator> Proportion()
        {
            return _animalService.GetAnimalClassificationProportion(GetPropertyId());
        }

        /// <summary>
        /// Retorna array informando o número de animais Vivos de acordo com o gênero informado - Cálculo com base na data de nascimento vs data de hoje
        /// </summary>
        /// <returns></returns>
        [HttpGet("animalage/{gender}")]
        public List<int> GetAnimalAge(int gender)
        {
            return _animalService.GetAnimalAge(gender, GetPropertyId());
        }

        /// <summary>
        /// Retorna Número de Nascimentos e Mortes por espécie - Mês e Ano são filtros opcionais onde se não informados a busca será chamada com base no ano atual
        /// </summary>
        /// <returns></returns>
        [HttpGet("birth/{month}/{year}")]
        public ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year)
        {
            return _animalService.GetBirthDeathIndicators(month, year, GetPropertyId());
        }
    }
}
