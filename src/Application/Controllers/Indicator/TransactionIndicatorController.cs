/*
 * Builds transaction charts for the caller's property and wraps each service result in a
 * TransactionIndicatorDTO. Proportion queries fill its List, and date-based queries fill its
 * Dictionary. Customer and supplier proportions share one service method and are told apart only
 * by the type argument.
 */
using System;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers.Indicator
{
    [Authorize]
    [Route("api/[controller]")]
    public class TransactionIndicatorController : BaseController
    {
        private readonly ITransactionService _transactionService;

        public TransactionIndicatorController(ITransactionService transactionService)
        {
            _transactionService = transactionService;
        }

        /// <summary>
        /// Retorna Gráfico Animais por Produtor/Cliente e Principais Clientes
        /// </summary>
        /// <returns></returns>
        [HttpGet("customer/proportion")]
        public TransactionIndicatorDTO CustomerProportion()
        {
            // The customer route passes type 1, and the supplier route below passes type 0.
            return new TransactionIndicatorDTO
            {
                List = _transactionService.GetCustomerSupplierProportion(GetPropertyId(), type: 1)
            };
        }

        /// <summary>
        /// Retorna Gráfico Animais por Produtor/Cliente e Principais Fornecedores
        /// </summary>
        /// <returns></returns>
        [HttpGet("supplier/proportion")]
        public TransactionIndicatorDTO SupplierProportion()
        {
            return new TransactionIndicatorDTO
            {
                List = _transactionService.GetCustomerSupplierProportion(GetPropertyId(), type: 0)
            };
        }

        /// <summary>
        /// Retorna Gráfico Espécies por Animais Negociados
        /// </summary>
        /// <returns></returns>
        [HttpGet("animalsTraded/{day}/{month}/{year}/")]
        public TransactionIndicatorDTO GetAnimalsTraded(int day, int month, int year)
        {
            // The route's day, month and year become a UTC DateTime at midnight plus one
            // millisecond. Values that form no real day, such as day 31 with month 2, make the
            // constructor throw ArgumentOutOfRangeException.
            var date = new DateTime(year, month, day, 0, 0, 0, 1, DateTimeKind.Utc);
            return new TransactionIndicatorDTO
            {
                Dictionary = _transactionService.GetAnimalsTraded(GetPropertyId(), date)
            };
        }

        /// <summary>
        /// Retorna Gráfico Espécies por Valores de Negociação
        /// </summary>
        /// <returns></returns>
        [HttpGet("tradingValues/{currencyId}/{day}/{month}/{year}/")]
        public TransactionIndicatorDTO GetTradingValues(int currencyId, int day, int month, int year)
        {
            // The date is built the same way as in GetAnimalsTraded, and the currency id passes to
            // the service unchanged.
            var date = new DateTime(year, month, day, 0, 0, 0, 1, DateTimeKind.Utc);
            return new TransactionIndicatorDTO
            {
                Dictionary = _transactionService.GetTradingValues(GetPropertyId(), currencyId, date)
            };
        }
    }
}
