namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
    }
}
