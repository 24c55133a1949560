/*
 * Offers create, update, read, list and delete for classifications, each forwarded to
 * IClassificationService without any property or account data. Ids here bind as int rather than
 * the long used by the other controllers, so a route value beyond the int range does not bind as
 * given.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using LorveNo.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Models;
using LorveNo.Parsers;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class ClassificationController : BaseController
    {
        private readonly IClassificationService _classificationService;

        public ClassificationController(IClassificationService classificationService)
        {
            _classificationService = classificationService;
        }

        [HttpPost]
        public Classification Post([FromBody] Classification classification)
        {
            return _classificationService.Create(classification);            
        }

        [HttpPut]
        public Classification Put([FromBody] Classification classification)
        {            
            return _classificationService.Update(classification);           
        }

        [HttpGet("{id}")]
        public Classification Get(int id)
        {            
            return _classificationService.GetById(id);           
        }

        [HttpGet("getall/")]
        public ICollection<Classification> GetAll()
        {            
            return _classificationService.GetAll();            
        }

        /// <summary>
        /// The trailing question mark makes the gender segment optional. For example,
        /// getallbygender with no segment leaves gender null, and GenderEnum.Default is sent
        /// instead. With getallbygender followed by a value, the bound enum is passed through.
        /// </summary>
        [HttpGet("getallbygender/{gender?}")]
        public ICollection<Classification> GetAllByGender(GenderEnum? gender)
        {            
            return _classificationService.GetAllByGender(gender ?? GenderEnum.Default);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {           
            // As in the other list endpoints, the table request comes from posted form fields
            // parsed by DataTableParser.FormPost.
            var request = DataTableParser.FormPost(Request.Form);
            return _classificationService.ListDataTable(request);           
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _classificationService.Delete(id);
        }

    }
}
