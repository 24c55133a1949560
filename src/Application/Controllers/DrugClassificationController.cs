/*
 * Forwards drug classification requests to IDrugClassificationService without attaching any
 * account or property. Create and update pass the posted body straight through, and reads and
 * deletes pass the id. GetByDrugs returns the classifications the service finds for one drug id.
 * Two endpoints return DataTableResponseDTO: GetAllDTO asks the service for its full set, while
 * list parses paging and search fields from the posted form.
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
    public class DrugClassificationController : BaseController
    {
        private readonly IDrugClassificationService _DrugClassificationService;

        public DrugClassificationController(IDrugClassificationService DrugClassificationService)
        {
            _DrugClassificationService = DrugClassificationService;
        }

        [HttpPost]
        public DrugClassification Post([FromBody] DrugClassification DrugClassification)
        {
            return _DrugClassificationService.Create(DrugClassification);
        }

        [HttpPut]
        public DrugClassification Put([FromBody] DrugClassification DrugClassification)
        {
            return _DrugClassificationService.Update(DrugClassification);
        }

        [HttpGet("{id}")]
        public DrugClassification Get(int id)
        {
            return _DrugClassificationService.GetById(id);
        }

        [HttpPost("GetAllDTO")]
        public DataTableResponseDTO GetAllDTO(int id)
        {
            return _DrugClassificationService.GetAllDTO();
        }

        /// <summary>
        /// The drug id comes from the path segment after GetByDrugs, for example GetByDrugs/3.
        /// </summary>
        [HttpGet("GetByDrugs/{drugid}")]
        public ICollection<DrugClassification> GetByDrugs(int drugid)
        {
            return _DrugClassificationService.GetByDrugs(drugid);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // Form fields are parsed into the request, and only that request reaches the service,
            // with no account id.
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);
            return _DrugClassificationService.ListDataTable(request);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _DrugClassificationService.Delete(id);
        }
    }
}
