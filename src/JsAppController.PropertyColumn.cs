/*
 * Returns the given name wrapped in single quotes.
 */
namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        public string fixPropertyColumn(string Name)
        {
            // A null Name concatenates as empty, giving ''.
            return "'" + Name + "'";
        }
    }
}
