using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace DordeTor {
    /// <summary>
    /// Root of the monthly article declaration: client, date and the inventory of one local.
    /// </summary>
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    [XmlRoot(Namespace="", IsNullable=false)]
    public class articulos {
        public articulosCliente cliente { get; set; }
        public articulosFecha fecha { get; set; }
        public articulosInventarios inventarios { get; set; }
        [XmlAttribute()]
        public string version { get; set; }
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class articulosCliente {
        [XmlAttribute()]
        public int id { get; set; }
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class articulosInventarios {
        public articulosInventariosInventario inventario { get; set; }
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesLiquidacionLocales {
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoCanonMinimoGarantizado {
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoCanonFijoMensual {
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoCanonOtros {
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoTotalCanon {
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoLocalesCanonLocalCanon {
        public ventasLiquidacionesCanonesContratoLocalesCanonLocalCanonCanonVariableVentas canonVariableVentas { get; set; }
        public ventasLiquidacionesCanonesContratoLocalesCanonLocalCanonCanonVariableUnidades canonVariableUnidades { get; set; }
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsProperties {
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsReportData {
        public MetricsReportDataReport Report { get; set; }
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsReportDataReport {
        public MetricsReportDataReportObject Object { get; set; }
        [XmlAttribute(DataType="date")]
        public DateTime Date { get; set; }
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsReportDataReportObject {
        /// <summary>
        /// One element per counting interval of the report.
        /// </summary>
        [XmlElement("Count")]
        public MetricsReportDataReportObjectCount[] Count { get; set; }
    }

    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsReportDataReportObjectCount {
        [XmlAttribute(DataType="time")]
        public DateTime StartTime { get; set; }
        [XmlAttribute()]
        public int Enters { get; set; }
        [XmlAttribute()]
        public int Exits { get; set; }
    }
}
