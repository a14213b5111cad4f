using System.Web.Mvc;

namespace DrateRo.Controllers {
    public partial class ReportDesignerController : Controller {
    }
}
