using macroon;
using Microsoft.AspNetCore.Mvc;

namespace roon_extension_macroon.Controllers
{
    /// <summary>
    /// The Run URL shown on the Macros page: GET api/v1/Macro/Run?id=... starts that macro (the id
    /// or its prefix) and answers at once.
    /// </summary>
    [ApiController]
    [Route("api/v1/[controller]")]
    public class MacroController : ControllerBase
    {
        [HttpGet("Run")]
        public IActionResult Run(string id)
        {
            RoonExtensionProvider.Inst.Automation.RunMacro(id, 0).IgnoreResult();
            return Ok();
        }
    }
}
