/*
 * Turns a reported error into a bare status-code response, using the same 599, 600 and 601 codes
 * that OnException sets.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace DrateRo.Controllers
{
    public class ErrorController : BaseController
    {
        public ActionResult SendError(String message, bool isSessionExpired, int ErrorCode)
        {
            // Code 51000 wins over isSessionExpired, so it yields 601 even when the session flag
            // is set.
            if (ErrorCode == 51000)
                return new HttpStatusCodeResult(601, message);
            else
                return new HttpStatusCodeResult(isSessionExpired ? 600 : 599, message);
            
        }
    }
}
