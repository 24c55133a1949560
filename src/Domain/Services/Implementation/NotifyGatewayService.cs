/*
 * Service over INotifyGatewayRepository that creates a gateway notification, fetches one by id and
 * lists them per property. Create passes the entity through ValidateSave before the try block and
 * returns the same instance. All three operations turn a RepositoryException into a
 * ServiceException with a fixed message and log entry and exit at debug level.
 */
using System.Collections.Generic;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class NotifyGatewayService : BaseService, INotifyGatewayService
    {
        private readonly ILogger _logger;
        private readonly INotifyGatewayRepository _notifygatewayRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public NotifyGatewayService(
            ILogger<NotifyGatewayService> logger,
            INotifyGatewayRepository notifygatewayRepository,
            IStringLocalizer<ServiceResource> localizer
        )
        {
            _logger = logger;
            _notifygatewayRepository = notifygatewayRepository;
            _localizer = localizer;
        }

		/// <summary>
		/// ValidateSave runs outside the try, so anything it throws reaches the caller unwrapped,
		/// and the instance passed in is what gets returned.
		/// </summary>
		public NotifyGateway Create(NotifyGateway notify)
		{
			_logger.LogDebug("enter in: NotifyGateway Create(NotifyGateway notify)");
			_logger.LogDebug("area: [{0}]", notify);

			ValidateSave(notify);

			try
			{
				_notifygatewayRepository.Create(notify);
			}
			catch (RepositoryException exception)
			{
				throw new ServiceException("Erro ao tentar criar NotifyGateway", exception);
			}

			_logger.LogDebug("exit: NotifyGateway Create(NotifyGateway notify)");
			_logger.LogDebug("return: [{0}]", notify);
			return notify;
		}

		/// <summary>
		/// Returns whatever the repository yields for the id; no not-found handling is done here.
		/// </summary>
		public NotifyGateway GetById(long id)
		{
			_logger.LogDebug("enter in: NotifyGateway GetById(long id)");
			_logger.LogDebug("id: [{0}]", id);

			NotifyGateway notifygateway;
			try
			{
				notifygateway = _notifygatewayRepository.GetById(id);
			}
			catch (RepositoryException exception)
			{
				throw new ServiceException("Erro ao tentar obter NotifyGateway", exception);
			}

			_logger.LogDebug("exit: NotifyGateway GetById(long id)");
			_logger.LogDebug("return: [{0}]", notifygateway);

			return notifygateway;
		}

        public ICollection<NotifyGateway> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<NotifyGateway> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // The empty list is only a default. It is replaced by the repository result, so a null
            // from the repository is returned as null.
            ICollection<NotifyGateway> notifygateways = new List<NotifyGateway>();
            try
            {
                notifygateways = _notifygatewayRepository.GetAll(propertyId);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar listar os notifygateways", exception);
            }

            _logger.LogDebug("exit: ICollection<NotifyGateway> GetAll(long propertyId)");

            return notifygateways;
        }

		private void ValidateSave(NotifyGateway notify)
        {
        }
    }
}
