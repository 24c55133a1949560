/*
 * One association call takes a LotAnimalsDTO together with the username and the user id.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ILotAnimalsService
    {
        void Association(LotAnimalsDTO animals, string username, long userid);
    }

}
