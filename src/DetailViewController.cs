/*
 * Loads a detail model from the ID and ViewName request values, copies request and session flags
 * into ViewBag, and returns the horizontal or default view by orientation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace DrateRo.Controllers {
    public class DetailViewController : BaseController {

        public ActionResult Index() {
            // A missing or non-numeric ID throws here, before any view is chosen.
            int id = int.Parse(Request["ID"].ToString());
            string viewName = Request["ViewName"].ToString();
            ViewBag.DetailViewModelObject = GetDetailViewModelObject(id, viewName);

            dynamic detailViewModelObjectModel = ViewBag.DetailViewModelObject;
            // Keeps the model's own orientation so the else branch can write it back when no
            // override is given.
            int orientation = ViewBag.DetailViewModelObject.ID_Orientation;

            ViewBag.IsModal = false;
            if (Request["IsModal"] != null) {
                // Only the exact value "1" makes the view modal.
                ViewBag.IsModal = Request["IsModal"].ToString() == "1";
            }
            bool isEditingOnly = false;
            // Any value, even "0", turns editing-only on, because only the key's presence is
            // checked.
            if (Request["IsEditingOnly"] != null) isEditingOnly = true;
            ViewBag.IsEditingOnly = isEditingOnly;
            ViewBag.IsDeveloperMode = Session["IsDevelopersMode"] != null ? Session["IsDevelopersMode"] : (object) false;
            ViewBag.ControllerName = Request["ViewController"];
            
            bool horizontalOrientation = ((detailViewModelObjectModel.ID_Orientation == 1)); //horizontal
            // For example, Orientation=0 gives the default view and stores 0 on the model, while a
            // missing value yields -1 and keeps the stored orientation.
            int resultOrientation = Request["Orientation"] != null ? int.Parse(Request["Orientation"].ToString()) : -1;
            if (resultOrientation > -1) {
                horizontalOrientation = resultOrientation == 1;
                ViewBag.DetailViewModelObject.ID_Orientation = resultOrientation;
            } else {
                ViewBag.DetailViewModelObject.ID_Orientation = orientation; 
            }

            if (horizontalOrientation) return View("HorizontalView");
            return View();
        }

    }
}
