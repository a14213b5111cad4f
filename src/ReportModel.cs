/*
 * Holds a DevExpress report object together with an integer ID and a name.
 */
using DevExpress.XtraReports.UI;

namespace DrateRo.Controllers{
    public class ReportModel {
        public int ID_Report { get; set; }
        public XtraReport Report { get; set; }
        public string Name { get; set; }
    }
}
