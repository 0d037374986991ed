/*
 * Carries a fixed "printFnDocument" type string and a settable document number.
 */
namespace FiscalPrinter.Devices
{
    public class AtolXFnDoc
    {
        public string type { get; set; }="printFnDocument";
        public int fiscalDocumentNumber { get; set; }
    }
}
