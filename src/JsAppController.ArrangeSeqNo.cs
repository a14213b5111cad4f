/*
 * Declares a private JsAppController method whose empty body leaves the Controls list unchanged.
 */
using System.Collections.Generic;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        private void ArrangeSeqNo(int ColumnCount, List<object> Controls)
        {
        }
    }
}
