/*
 * Describes a product style by its color, size and size class ids, with its barcodes; each barcode
 * has a default flag and a lot number.
 */
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class Style
    {
        public string ExternalId { get; set; }
        public string ColorExternalId { get; set; }
        public string SizeExternalId { get; set; }
        public string SizeName { get; set; }
        public string SizeClassExternalId { get; set; }
        public IList<StyleBarcode> Barcodes { get; set; }
    }

    public class StyleBarcode
    {
        public string Barcode { get; set; }
        public bool IsDefault { get; set; }
        public string LotNumber { get; set; }
    }
}
