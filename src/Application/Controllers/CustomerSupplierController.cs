/*
 * Routes CRUD and lookup requests for customers and suppliers to ICustomerSupplierService.
 * Collection reads are scoped to the id of the account that GetAccount returns. Create stamps that
 * account onto the posted record, but update, delete and read by id forward the body or id without
 * it. Three endpoints return buy, sell and slaughter views of the same account's records as their
 * own result types. The list endpoint builds a data-table request from posted form fields.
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
    public class CustomerSupplierController : BaseController
    {

        private readonly ICustomerSupplierService _customerSupplierService;

        public CustomerSupplierController(ICustomerSupplierService customerSupplierService)
        {
            _customerSupplierService = customerSupplierService;
        }

        [HttpPost]
        public CustomerSupplier Post([FromBody] CustomerSupplier customerSupplier)
        {
            // Replaces any account in the body with the caller's account before the record is
            // created.
            customerSupplier.Account = GetAccount();
            return _customerSupplierService.Create(customerSupplier);
        }

        /// <summary>
        /// Unlike Post, no account is assigned here, so the record's account is whatever the body
        /// or the service supplies.
        /// </summary>
        [HttpPut]
        public CustomerSupplier Put([FromBody] CustomerSupplier customerSupplier)
        {
            return _customerSupplierService.Update(customerSupplier);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            _customerSupplierService.Delete(id);
        }

        [HttpGet("{id}")]
        public CustomerSupplier Get(long id)
        {
            return _customerSupplierService.GetById(id);
        }

        [HttpGet("getall")]
        public ICollection<CustomerSupplier> GetAll()
        {
            Account account = GetAccount();
            return _customerSupplierService.GetAll(account.Id);
        }

        /// <summary>
        /// The extra path segment selects this overload, and its value goes to the service as
        /// customerOnly together with the account id.
        /// </summary>
        [HttpGet("getall/{customerOnly}")]
        public ICollection<CustomerSupplier> GetAll(bool customerOnly)
        {
            Account account = GetAccount();
            return _customerSupplierService.GetAll(account.Id, customerOnly);
        }

        [HttpGet("getallforselling")]
        public ICollection<CustomerSupplierBuySell> GetDataForSelling()
        {
            Account account = GetAccount();
            return _customerSupplierService.GetDataForSelling(account.Id);
        }

        [HttpGet("getallforbuying")]
        public ICollection<CustomerSupplierBuySell> GetDataForBuying()
        {
            Account account = GetAccount();
            return _customerSupplierService.GetDataForBuying(account.Id);
        }

        [HttpGet("getallforslaughter")]
        public ICollection<CustomerSupplierSlaughter> GetDataForSlaughter()
        {
            Account account = GetAccount();
            return _customerSupplierService.GetDataForSlaughter(account.Id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            Account account = GetAccount();
            // The data-table request is parsed from form fields, so callers must post form data
            // rather than JSON.
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);

            return _customerSupplierService.ListDataTable(request, account.Id);
        }
    }
}
