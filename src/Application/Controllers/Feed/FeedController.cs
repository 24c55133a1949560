/*
 * Relays two external text feeds, an exchange-rate feed and a news feed, to any caller. Each is
 * fetched through HttpRequestUtil and its body is returned as a string.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Infrastructure.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers.Feed
{
    [Authorize]
    [Route("api/[controller]")]
    public class FeedController : BaseController
    {
        [HttpGet("dollar")]
        [AllowAnonymous]
        public string GetDollarValue()
        {
            // .Result blocks the request thread until the remote call completes.
            return HttpRequestUtil.Get("http://conteudo.bcb.gov.br/", "api/feed/pt-br/PAINEL_INDICADORES/cambio").Result;
        }
        [HttpGet("news")]
        [AllowAnonymous]
        public string GetNewsFeed()
        {
            return HttpRequestUtil.Get("http://www.cattlenetwork.com/", "taxonomy/term/61/feed").Result;
        }

    }
}
