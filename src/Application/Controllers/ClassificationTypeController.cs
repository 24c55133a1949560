/*
 * Exposes HTTP endpoints under api/[controller] to create, update, read, list and delete
 * classification types, and each call hands off to the injected IClassificationTypeService. Create
 * and update stamp the caller's account onto the posted body before passing it on. Reads and
 * deletes by id pass only the id. The list endpoint turns posted form fields into a data-table
 * request through DataTableParser and scopes it to the caller's account id.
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
    public class ClassificationTypeController : BaseController
    {
        private readonly IClassificationTypeService _classificationTypeService;

        public ClassificationTypeController(IClassificationTypeService classificationTypeService)
        {
            _classificationTypeService = classificationTypeService;
        }

        [HttpPost]
        public ClassificationType Post([FromBody] ClassificationType classificationType)
        {
            // Overwrites any account sent in the body, so the record is saved under the caller's
            // account whatever the client posted.
            classificationType.Account = GetAccount();
            return _classificationTypeService.Create(classificationType);
        }

        [HttpPut]
        public ClassificationType Put([FromBody] ClassificationType classificationType)
        {
            classificationType.Account = GetAccount();
            return _classificationTypeService.Update(classificationType);
        }

        [HttpGet("{id}")]
        public ClassificationType Get(int id)
        {
            return _classificationTypeService.GetById(id);
        }

        /// <summary>
        /// No account is passed here, so the only input the service gets is the flag from the route
        /// segment.
        /// </summary>
        [HttpGet("getall/{OnlyActives}")]
        public ICollection<ClassificationType> Get(bool OnlyActives = false)
        {
            return _classificationTypeService.GetAll(OnlyActives);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            long account = GetAccount().Id;
            // Reads the data-table fields from the posted form body, so this endpoint expects form
            // data rather than JSON.
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);

            return _classificationTypeService.ListDataTable(request, account);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _classificationTypeService.Delete(id);
        }


    }
}
