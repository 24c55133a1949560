/*
 * Stores a logger injected at construction; its body declares no methods of its own.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace LorveNo.Domain.Services.Implementation
{
    public class SaleAnimalsService : BaseService, ISaleAnimalsService
    {

        private readonly ILogger _logger;

        public SaleAnimalsService(ILogger<AreaService> logger)
        {
            _logger = logger;
        }
        
    }
}
