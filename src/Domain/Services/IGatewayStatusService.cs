/*
 * One operation takes a GatewayLoriotStatusDTO and returns nothing.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Services
{
    public interface IGatewayStatusService
    {
        void InformStatus(GatewayLoriotStatusDTO gatewayStatusDTO);
    }
}
