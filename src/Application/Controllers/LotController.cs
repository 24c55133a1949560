/*
 * Routes lot requests to ILotService, passing the current user's username on create, update and
 * id-based animal association. The web create and update endpoints set the id on the posted lot's
 * Property to the caller's property id, whereas the mobile create sends the body as posted. The
 * lot list and the paged list are scoped to the caller's property id. Two association endpoints
 * link an animal to a lot, either by animal id or by a code, and the code form passes no username.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class LotController : BaseController
    {

        private readonly ILotService _lotService;

        public LotController(ILotService lotService)
        {
            _lotService = lotService;
        }

        [HttpPost]
        public Lot Post([FromBody] Lot lot)
        {
            // Requires the body to include a Property object, whose Id is overwritten with the
            // caller's property id.
            lot.Property.Id = GetPropertyId();
            return _lotService.Create(lot, GetUser().Username);
        }

        [HttpPost("mobile")]
        public Lot PostMobile([FromBody] Lot lot)
        {
            // The property is not changed here, so the lot keeps whatever property the client
            // sent.
            return _lotService.Create(lot, GetUser().Username);
        }

        [HttpPut]
        public Lot Put([FromBody] Lot lot)
        {
            // Same Property precondition as Post: the posted Property's Id is replaced before the
            // update.
            lot.Property.Id = GetPropertyId();
            return _lotService.Update(lot, GetUser().Username);
        }

        [HttpGet("{id}")]
        public Lot Get(long id)
        {
            return _lotService.GetById(id);
        }

        [HttpGet]
        public ICollection<Lot> GetAll()
        {
            long propertyId = GetPropertyId();
            return _lotService.GetAll(propertyId);
        }

        [HttpGet("getAllWithWeight")]
        public ICollection<Lot> GetAllWithWeight()
        {
            long propertyId = GetPropertyId();
            return _lotService.GetAllWithWeight(propertyId);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);
            return _lotService.ListDataTable(request, GetPropertyId());
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            _lotService.Delete(id);
        }

        /// <summary>
        /// Both ids and the flag are bound from path segments, as in Association/5/9/true, and are
        /// passed on unchanged with the username.
        /// </summary>
        [HttpPost("Association/{idAnimal}/{idLot}/{IsNew}")]
        public void Association(long idAnimal, long idLot, bool IsNew)
        {
            _lotService.Association(idAnimal, idLot, IsNew,GetUser().Username);
        }

        /// <summary>
        /// The code segment after association keeps this overload apart from the id-based route.
        /// </summary>
        [HttpPost("association/code/{code}/{idLot}/{IsNew}")]
        public void Association(string code, long idLot, bool IsNew)
        {
            _lotService.Association(code, idLot, IsNew);
        }
    }
}
