/*
 * Exposes user management over HTTP: create, update, delete, lookup, grid listing, password change
 * and recovery, owner check and terms acceptance. Each action takes the caller's identity from
 * BaseController helpers or from the NameIdentifier claim and forwards it, with the request data,
 * to IUserService. Several routes are aliases that end in the same service call: create and the
 * bare POST, update and the bare PUT, GetAll and the bare GET, NewList and list.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    /// <summary>
    /// Applies to every action; only the password recovery route opts out with AllowAnonymous.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    public class UserController : BaseController
    {
        private readonly IUserService _userService;

        public UserController(IUserService userService)
        {
            this._userService = userService;
        }

        // POST api/<controller>/create - Create
        [HttpPost("create")]
        public User Create([FromBody] User user)
        {
            // The account comes from the caller's context and overwrites any account in the
            // request body, so a new user joins the caller's account.
            user.Account = this.GetAccount();

            return _userService.Create(user, GetPropertyId(), this.GetUser());
        }
        
        // POST api/<controller> - Create
        [HttpPost]
        public User Post([FromBody] User user)
        {
            // Same steps as Create; the two routes must be changed together to stay identical.
            user.Account = this.GetAccount();

            return _userService.Create(user, GetPropertyId(), this.GetUser());
        }

        // PUT api/<controller> - Update
        [HttpPut]
        public User Put([FromBody] User user)
        {
            // The caller is passed as the acting user; unlike Create, the account in the body is
            // left as sent.
            return _userService.Update(user, this.GetUser());
        }

        // PUT api/<controller>/update - Update
        [HttpPut("update")]
        public User Update([FromBody]User user)
        {
            return _userService.Update(user, this.GetUser());
        }

        // DELETE api/<controller>/5 - Delete
        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            // The username comes from the NameIdentifier claim, and only that username is set on
            // the User handed to the service as the one performing the delete.
            string username = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier).Value;

            _userService.Delete(id, new User() { Username = username });
        }

        // GET api/<controller>/5 - GetById
        [HttpGet("{id}")]
        public User Get(long id)
        {
            return _userService.GetById(id);
        }

        // POST api/<controller>/list - List
        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // get draw, start, length, search value and column sort index from form post
            var form = Request.Form;

            // parse the received content
            DataTableRequestDTO dataDTO = LorveNo.Parsers.DataTableParser.FormPost(form);

            // delegate the listing to the application
            // return the data
            return _userService.ListDataTable(dataDTO, GetPropertyId());
        }

        // GET api/<controller>
        [HttpGet]
        public ICollection<User> GetAllActive()
        {
            // Only the account's id is passed, alongside the property id.
            Account account = this.GetAccount();

            return _userService.GetAllActive(GetPropertyId(), account.Id);
        }

        // POST api/<controller>/changepwd
        [HttpPost("changepwd")]
        public User ChangePassword([FromBody]ChangePasswordDTO passwordDTO)
        {
            return _userService.ChangePassword(this.GetUser(), passwordDTO.CurrentPassword, passwordDTO.NewPassword, passwordDTO.ConfirmPassword);
        }

        // GET api/<controller>/recoverypwd/{userEmail}
        [HttpGet("recoverypwd/{userEmail}"), AllowAnonymous]
        public StatusCodeResult GeneratePassword(string userEmail)
        {
            // Reachable anonymously: the user is looked up by email and a 404 is returned when
            // none matches, so RecoveryPassword runs only for an existing user id.
            var user = _userService.GetByEmail(userEmail);

            if (user == null)
            {
                return StatusCode(404);
            }
            
            _userService.RecoveryPassword(user.Id);

            return StatusCode(200);
        }

        // GET api/<controller>/GetAll
        [HttpGet(nameof(GetAll))]
        public ICollection<User> GetAll()
        {
            // Alias of the bare GET, so it runs the same lookup scoped by property and account.
            return this.GetAllActive();
        }

        // POST api/<controller>/NewList
        [HttpPost(nameof(NewList))]
        public DataTableResponseDTO NewList()
        {
            // Alias of list, so it reads the same form fields from this request.
            return this.List();
        }

        // GET api/<controller>/roles
        [HttpGet("roles")]
        public bool CheckOwner()
        {
            // Owner status is checked for the claim's username within the caller's account.
            string username = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier).Value;

            return _userService.IsOwner(username, GetAccount().Id);
        }

        // POST api/<controller>/acceptanceTerms - AcceptanceTerms
        [HttpPost("acceptanceTerms")]
        public void AcceptanceTerms()
        {
            // Acceptance is recorded against the current user's username; no request body is read.
            _userService.AcceptanceTerms(GetUser().Username);
        }
    }
}
