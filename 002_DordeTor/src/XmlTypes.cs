/*
 * Maps several XML document shapes to plain classes for System.Xml.Serialization.XmlSerializer: an
 * article inventory rooted at articulos, a sales and settlement document rooted at ventas, a
 * family of lower-case ventas... classes for days, top sellers, tickets and contract canons, and a
 * Metrics document of timed enter and exit counts. The classes hold no logic. The serializer
 * builds the object tree by matching element and attribute names to property names or attribute
 * arguments, so renaming a property changes the XML it reads and writes. Typed numeric and date
 * members are parsed with invariant formats, and one bad value makes the whole Deserialize call
 * throw, while string members pass text through unchanged.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Has no XmlElement attribute, so the child element must be named exactly "cliente"; the
        /// serializer matches element names case-sensitively and skips an element whose name
        /// differs only in case.
        /// </summary>
        public articulosCliente cliente { get; set; }
        /// <summary>
        /// Read from a child element named "fecha", whose three attributes are all kept as text by
        /// articulosFecha.
        /// </summary>
        public articulosFecha fecha { get; set; }
        /// <summary>
        /// A single child element; the inventory it contains sits one level deeper, under
        /// inventarios then inventario.
        /// </summary>
        public articulosInventarios inventarios { get; set; }
        /// <summary>
        /// Kept as a string, so a value such as "1.0" comes back exactly as "1.0". Ventas.Version
        /// is instead a double child element that would write the same value as "1".
        /// </summary>
        [XmlAttribute()]
        public string version { get; set; }
    }
    
    /// <summary>
    /// AnonymousType=true keeps this class out of any generated schema as a named type, so the
    /// element name comes from the referencing property (cliente), not from the class name.
    /// </summary>
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class articulosCliente {
        /// <summary>
        /// Parsed as int: "0042" reads as 42 and is written back as "42", a missing attribute
        /// leaves 0, and text such as "abc" or a value beyond the int range makes deserialization
        /// of the whole document fail.
        /// </summary>
        [XmlAttribute()]
        public int id { get; set; }
    }
    
    /// <summary>
    /// Wraps exactly one inventario rather than a collection. Each articulos document therefore
    /// carries the articles of a single inventory.
    /// </summary>
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class articulosInventarios {
        /// <summary>
        /// A single object, not an array. The repeated items live one level down, in the articulo
        /// array.
        /// </summary>
        public articulosInventariosInventario inventario { get; set; }
    }
    
    /// <summary>
    /// Holds the day, month and year as three separate string attributes on the fecha element, with
    /// no parsing into a date.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class articulosFecha {
        
        /// <summary>
        /// Stored as text, so "07" round-trips as "07" rather than "7". No range check is made, so
        /// "32" or an empty value is accepted here.
        /// </summary>
        private string diaField;
        
        private string mesField;
        
        private string anioField;
        
        /// <summary>
        /// XmlAttributeAttribute is the full name of the same attribute written as XmlAttribute
        /// elsewhere in this file. With no name argument, the attribute in the XML is "dia",
        /// matching the property name exactly.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dia {
            get {
                return this.diaField;
            }
            set {
                this.diaField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mes {
            get {
                return this.mesField;
            }
            set {
                this.mesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string anio {
            get {
                return this.anioField;
            }
            set {
                this.anioField = value;
            }
        }
    }
    
    /// <summary>
    /// One inventory: the repeated articulo elements plus the airport, contract and local
    /// identifiers as attributes.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class articulosInventariosInventario {
        
        /// <summary>
        /// The backing array is replaced as a whole by the setter; the serializer builds a new
        /// array when reading rather than appending to an existing one.
        /// </summary>
        private articulosInventariosInventarioArticulo[] articuloField;
        
        private string idAeropuertoField;
        
        private string idContratoField;
        
        private string idLocalField;
        
        /// <summary>
        /// XmlElement on an array makes the list unwrapped. Three &lt;articulo&gt; children
        /// directly inside &lt;inventario&gt; become an array of length 3, in document order, with
        /// no extra wrapper element between them.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("articulo")]
        public articulosInventariosInventarioArticulo[] articulo {
            get {
                return this.articuloField;
            }
            set {
                this.articuloField = value;
            }
        }
        
        /// <summary>
        /// The identifiers are strings, so leading zeros and non-numeric codes survive a round trip
        /// unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idAeropuerto {
            get {
                return this.idAeropuertoField;
            }
            set {
                this.idAeropuertoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idContrato {
            get {
                return this.idContratoField;
            }
            set {
                this.idContratoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idLocal {
            get {
                return this.idLocalField;
            }
            set {
                this.idLocalField = value;
            }
        }
    }
    
    /// <summary>
    /// One article. Every attribute is a string, so nothing here validates numbers, prices or
    /// codes, and a bad value cannot make reading fail.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class articulosInventariosInventarioArticulo {
        
        private string idArticuloField;
        
        private string idGS1Field;
        
        private string desCortaField;
        
        private string desLargaField;
        
        /// <summary>
        /// A string rather than a decimal, so "12,50" and "12.50" both load unchanged. Any numeric
        /// reading of the price happens outside these classes, and that code must deal with the
        /// separator.
        /// </summary>
        private string precioMaxField;
        
        private string idFamiliaField;
        
        private string idSubfamiliaField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idArticulo {
            get {
                return this.idArticuloField;
            }
            set {
                this.idArticuloField = value;
            }
        }
        
        /// <summary>
        /// A string keeps leading zeros of the code, which an integer type would drop on the way
        /// back out.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idGS1 {
            get {
                return this.idGS1Field;
            }
            set {
                this.idGS1Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string desCorta {
            get {
                return this.desCortaField;
            }
            set {
                this.desCortaField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string desLarga {
            get {
                return this.desLargaField;
            }
            set {
                this.desLargaField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string precioMax {
            get {
                return this.precioMaxField;
            }
            set {
                this.precioMaxField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idFamilia {
            get {
                return this.idFamiliaField;
            }
            set {
                this.idFamiliaField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idSubfamilia {
            get {
                return this.idSubfamiliaField;
            }
            set {
                this.idSubfamiliaField = value;
            }
        }
    }
    
    /// <summary>
    /// XmlRoot applies only when a Cliente is serialized as the document root. Under Ventas, the
    /// XmlElement name on the Ventas.Cliente property decides the element name.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "cliente")]
    public class Cliente
    {
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "id")]
        public object Id { get; set; }
    }

    /// <summary>
    /// Carries only the anio attribute. A mes or dia attribute present on &lt;fecha&gt; is not
    /// mapped to any property and is skipped when read.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "fecha")]
    public class Fecha
    {
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "anio")]
        public object Anio { get; set; }
    }

    /// <summary>
    /// One month row of a contract, identified by its numero and carrying the counts, amounts and
    /// renta attributes for that month.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "mes")]
    public class Mes
    {
        /// <summary>
        /// The only int among this class's attributes. "3" and "03" both read as 3 and are written
        /// as "3", a missing attribute leaves 0, and non-integer text makes the whole document fail
        /// to load.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "numero")]
        public int Numero { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "numOperaciones")]
        public object NumOperaciones { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "numArticulos")]
        public object NumArticulos { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "numUnidades")]
        public object NumUnidades { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "impBruto")]
        public object ImpBruto { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "impImpuesto")]
        public object ImpImpuesto { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "impNeto")]
        public object ImpNeto { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rentaVariable")]
        public object RentaVariable { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rentaUnidades")]
        public object RentaUnidades { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rentaFija")]
        public object RentaFija { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rentaMinima")]
        public object RentaMinima { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rentaPagar")]
        public object RentaPagar { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "renta0Minima")]
        public object Renta0Minima { get; set; }
    }

    /// <summary>
    /// Container for the month rows of one contract.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "meses")]
    public class Meses
    {
        /// <summary>
        /// Unwrapped list: each &lt;mes&gt; child directly under &lt;meses&gt; becomes one Mes,
        /// kept in document order. An element named "Mes" with a capital M would not match.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "mes")]
        public List<Mes> Mes { get; set; }
    }

    /// <summary>
    /// Contract-level totals, held as two attributes on the rentas element.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "rentas")]
    public class Rentas
    {
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rentaMinimaAsegurada")]
        public object RentaMinimaAsegurada { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rentaPagar")]
        public object RentaPagar { get; set; }
    }

    /// <summary>
    /// One contract: its months, its rentas totals and its identifier. The contract is reached
    /// through ventas, then liquidaciones, then liquidacion.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "contrato")]
    public class Contrato
    {
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "meses")]
        public Meses Meses { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "rentas")]
        public Rentas Rentas { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "idContrato")]
        public object IdContrato { get; set; }
    }

    /// <summary>
    /// One settlement under liquidaciones: a single contract plus the airport identifier.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "liquidacion")]
    public class Liquidacion
    {
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "contrato")]
        public Contrato Contrato { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "idAeropuerto")]
        public object IdAeropuerto { get; set; }
    }

    /// <summary>
    /// Holds one Liquidacion property, not a list, so this shape models one settlement per
    /// document.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "liquidaciones")]
    public class Liquidaciones
    {
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "liquidacion")]
        public Liquidacion Liquidacion { get; set; }
    }

    /// <summary>
    /// Root of the sales document. XmlRoot fixes the root element name to "ventas", and the four
    /// properties map to its child elements named in their XmlElement attributes.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "ventas")]
    public class Ventas
    {
        /// <summary>
        /// A double written as a child element, not as an attribute. It is read with the invariant
        /// format, so "1.0" loads as 1 and is written back as "1"; "1,0" fails, and a missing
        /// element leaves 0.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "version")]
        public double Version { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "cliente")]
        public Cliente Cliente { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "fecha")]
        public Fecha Fecha { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "liquidaciones")]
        public Liquidaciones Liquidaciones { get; set; }
    }
    
    /// <summary>
    /// A typed form of the sales date with a month and a year, parsed as numbers rather than kept
    /// as text.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasFecha {
        
        /// <summary>
        /// A byte accepts 0 to 255, with no month range check. 13 loads without error, while 256 or
        /// -1 makes deserialization fail.
        /// </summary>
        private byte mesField;
        
        /// <summary>
        /// A ushort covers 0 to 65535, so a four-digit year fits but a negative value fails. A byte
        /// would overflow for any year above 255.
        /// </summary>
        private ushort anioField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte mes {
            get {
                return this.mesField;
            }
            set {
                this.mesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ushort anio {
            get {
                return this.anioField;
            }
            set {
                this.anioField = value;
            }
        }
    }
    
    /// <summary>
    /// One settlement line in the lower-case naming: its locales element plus airport, contract and
    /// the conceptoCanon and subConceptoCanon pair as attributes.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesLiquidacion {
        
        private ventasLiquidacionesLiquidacionLocales localesField;
        
        private string idAeropuertoField;
        
        private string idContratoField;
        
        private string conceptoCanonField;
        
        private string subConceptoCanonField;
        
        /// <summary>
        /// Has no attribute, so it is read from a child element named "locales". When the property
        /// is null, the element is left out on write.
        /// </summary>
        public ventasLiquidacionesLiquidacionLocales locales {
            get {
                return this.localesField;
            }
            set {
                this.localesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idAeropuerto {
            get {
                return this.idAeropuertoField;
            }
            set {
                this.idAeropuertoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idContrato {
            get {
                return this.idContratoField;
            }
            set {
                this.idContratoField = value;
            }
        }
        
        /// <summary>
        /// Kept as text. Any combination of conceptoCanon and subConceptoCanon is accepted, and
        /// nothing here checks the pair.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string conceptoCanon {
            get {
                return this.conceptoCanonField;
            }
            set {
                this.conceptoCanonField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string subConceptoCanon {
            get {
                return this.subConceptoCanonField;
            }
            set {
                this.subConceptoCanonField = value;
            }
        }
    }
    
    /// <summary>
    /// Has no members, so the serializer records only that &lt;locales&gt; exists. Any attributes
    /// or children inside it are skipped on read and are not written back.
    /// </summary>
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesLiquidacionLocales {
    }
    
    /// <summary>
    /// Figures for one day: byte counts and decimal amounts, all stored as attributes on the day
    /// element.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesLiquidacionLocalesLocalDia {
        
        /// <summary>
        /// The day number and counts are bytes, so the XML value must be a whole number from 0 to
        /// 255; a larger, negative or decimal value such as 300 or 12.5 fails deserialization of
        /// the whole document instead of being clamped.
        /// </summary>
        private byte numeroField;
        
        private byte numArticulosField;
        
        private byte numVentasField;
        
        /// <summary>
        /// Amounts are decimals, so a gross value of 1234.56 is read back as it is written.
        /// </summary>
        private decimal valBrutoField;
        
        /// <summary>
        /// The three amounts are set independently. Nothing here ties valNeto and valImpuesto to
        /// valBruto. Because they are parsed with the invariant format, "1234,56" fails to load.
        /// </summary>
        private decimal valNetoField;
        
        private decimal valImpuestoField;

        /// <summary>
        /// The attribute name equals the property name, "numero"; renaming the property would stop
        /// existing XML from mapping to it.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte numero {
            get {
                return this.numeroField;
            }
            set {
                this.numeroField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte numArticulos {
            get {
                return this.numArticulosField;
            }
            set {
                this.numArticulosField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte numVentas {
            get {
                return this.numVentasField;
            }
            set {
                this.numVentasField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal valBruto {
            get {
                return this.valBrutoField;
            }
            set {
                this.valBrutoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal valNeto {
            get {
                return this.valNetoField;
            }
            set {
                this.valNetoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal valImpuesto {
            get {
                return this.valImpuestoField;
            }
            set {
                this.valImpuestoField = value;
            }
        }
    }
    
    /// <summary>
    /// Holds the top entries of a top-10 list together with any free text found in the same
    /// element.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesLiquidacionLocalesLocalTop10 {

        private ventasLiquidacionesLiquidacionLocalesLocalTop10Top[] topField;

        private string[] textField;

        /// <summary>
        /// Unwrapped array: each &lt;top&gt; child becomes one entry, in document order, and no
        /// wrapper element is needed around them.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("top")]
        public ventasLiquidacionesLiquidacionLocalesLocalTop10Top[] top {
            get {
                return this.topField;
            }
            set {
                this.topField = value;
            }
        }
        
        /// <summary>
        /// XmlText collects the character data inside the element, one array entry per text node. A
        /// string[] rather than a single string lets text that appears between several &lt;top&gt;
        /// children be kept.
        /// </summary>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string[] Text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
            }
        }
    }
    
    /// <summary>
    /// One ranked entry. Only the rank is numeric; the article, description, maker code, quantity
    /// and net value are all strings.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesLiquidacionLocalesLocalTop10Top {
        
        /// <summary>
        /// A byte rank runs from 0 to 255, so a list of ten fits easily. Text that is not a whole
        /// number in that range makes the document fail to load.
        /// </summary>
        private byte numField;
        
        private string idArticuloField;
        
        private string descripcionField;
        
        private string codFabricanteField;
        
        /// <summary>
        /// Unlike the daily figures, the top-seller quantity and net value are strings, so decimal
        /// and large quantities survive here, where the day record's byte counts would fail.
        /// </summary>
        private string numArticulosField;
        
        private string valNetoField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte num {
            get {
                return this.numField;
            }
            set {
                this.numField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idArticulo {
            get {
                return this.idArticuloField;
            }
            set {
                this.idArticuloField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string descripcion {
            get {
                return this.descripcionField;
            }
            set {
                this.descripcionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string codFabricante {
            get {
                return this.codFabricanteField;
            }
            set {
                this.codFabricanteField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string numArticulos {
            get {
                return this.numArticulosField;
            }
            set {
                this.numArticulosField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string valNeto {
            get {
                return this.valNetoField;
            }
            set {
                this.valNetoField = value;
            }
        }
    }
    
    /// <summary>
    /// Ticket totals for one point of sale. Every attribute is text, so counts and amounts are not
    /// validated when read.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesLiquidacionLocalesLocalTicketsTicketsTpv {
        
        private string idTpvField;
        
        private string numTicketsField;
        
        private string valNetoField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idTpv {
            get {
                return this.idTpvField;
            }
            set {
                this.idTpvField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string numTickets {
            get {
                return this.numTicketsField;
            }
            set {
                this.numTicketsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string valNeto {
            get {
                return this.valNetoField;
            }
            set {
                this.valNetoField = value;
            }
        }
    }
    
    /// <summary>
    /// Canon data for one contract: five optional child elements plus the airport and contract
    /// identifiers as attributes.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContrato {
        
        private ventasLiquidacionesCanonesContratoCanonMinimoGarantizado canonMinimoGarantizadoField;
        
        private ventasLiquidacionesCanonesContratoCanonFijoMensual canonFijoMensualField;
        
        private ventasLiquidacionesCanonesContratoCanonOtros canonOtrosField;
        
        private ventasLiquidacionesCanonesContratoTotalCanon totalCanonField;
        
        private ventasLiquidacionesCanonesContratoLocalesCanon localesCanonField;
        
        private string idAeropuertoField;
        
        private string idContratoField;
        
        /// <summary>
        /// On write, the serializer emits the child elements in declaration order:
        /// canonMinimoGarantizado, canonFijoMensual, canonOtros, TotalCanon, then localesCanon. Any
        /// that are null are omitted.
        /// </summary>
        public ventasLiquidacionesCanonesContratoCanonMinimoGarantizado canonMinimoGarantizado {
            get {
                return this.canonMinimoGarantizadoField;
            }
            set {
                this.canonMinimoGarantizadoField = value;
            }
        }
        
        public ventasLiquidacionesCanonesContratoCanonFijoMensual canonFijoMensual {
            get {
                return this.canonFijoMensualField;
            }
            set {
                this.canonFijoMensualField = value;
            }
        }
        
        public ventasLiquidacionesCanonesContratoCanonOtros canonOtros {
            get {
                return this.canonOtrosField;
            }
            set {
                this.canonOtrosField = value;
            }
        }
        
        /// <summary>
        /// The XML element name is "TotalCanon" with a capital T, unlike its lower-case siblings.
        /// Because matching is case-sensitive, a &lt;totalCanon&gt; element would be skipped.
        /// </summary>
        public ventasLiquidacionesCanonesContratoTotalCanon TotalCanon {
            get {
                return this.totalCanonField;
            }
            set {
                this.totalCanonField = value;
            }
        }
        
        public ventasLiquidacionesCanonesContratoLocalesCanon localesCanon {
            get {
                return this.localesCanonField;
            }
            set {
                this.localesCanonField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idAeropuerto {
            get {
                return this.idAeropuertoField;
            }
            set {
                this.idAeropuertoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string idContrato {
            get {
                return this.idContratoField;
            }
            set {
                this.idContratoField = value;
            }
        }
    }
    
    /// <summary>
    /// This class and the next three have no members, so each records only whether its element is
    /// present. Any content inside is skipped on read and not written.
    /// </summary>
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
    
    /// <summary>
    /// Groups the canon of a local with its concept pair, conceptoCanon and subConceptoCanon,
    /// stored as attributes.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoLocalesCanon {
        
        private ventasLiquidacionesCanonesContratoLocalesCanonLocalCanon localCanonField;
        
        private string conceptoCanonField;
        
        private string subConceptoCanonField;
        
        /// <summary>
        /// A single localCanon child, not a list, so only one local's canon is modelled per
        /// localesCanon element.
        /// </summary>
        public ventasLiquidacionesCanonesContratoLocalesCanonLocalCanon localCanon {
            get {
                return this.localCanonField;
            }
            set {
                this.localCanonField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string conceptoCanon {
            get {
                return this.conceptoCanonField;
            }
            set {
                this.conceptoCanonField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string subConceptoCanon {
            get {
                return this.subConceptoCanonField;
            }
            set {
                this.subConceptoCanonField = value;
            }
        }
    }
    
    /// <summary>
    /// Its two auto-properties map to child elements named canonVariableVentas and
    /// canonVariableUnidades. Either one may be absent, in which case the property stays null.
    /// </summary>
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoLocalesCanonLocalCanon {
        public ventasLiquidacionesCanonesContratoLocalesCanonLocalCanonCanonVariableVentas canonVariableVentas { get; set; }
        public ventasLiquidacionesCanonesContratoLocalesCanonLocalCanonCanonVariableUnidades canonVariableUnidades { get; set; }
    }
    
    /// <summary>
    /// A canon value with its validity range. All three attributes are strings, so the dates are
    /// neither parsed nor compared, and fechaDesde later than fechaHasta loads without error.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoLocalesCanonLocalCanonCanonVariableVentas {
        
        private string valorField;
        
        private string fechaDesdeField;
        
        private string fechaHastaField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string valor {
            get {
                return this.valorField;
            }
            set {
                this.valorField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string fechaDesde {
            get {
                return this.fechaDesdeField;
            }
            set {
                this.fechaDesdeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string fechaHasta {
            get {
                return this.fechaHastaField;
            }
            set {
                this.fechaHastaField = value;
            }
        }
    }
    
    /// <summary>
    /// Has the same three attributes as the ventas variant. Being a distinct type, it can change
    /// without affecting the other.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    public class ventasLiquidacionesCanonesContratoLocalesCanonLocalCanonCanonVariableUnidades {
        
        private string valorField;
        
        private string fechaDesdeField;
        
        private string fechaHastaField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string valor {
            get {
                return this.valorField;
            }
            set {
                this.valorField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string fechaDesde {
            get {
                return this.fechaDesdeField;
            }
            set {
                this.fechaDesdeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string fechaHasta {
            get {
                return this.fechaHastaField;
            }
            set {
                this.fechaHastaField = value;
            }
        }
    }

    /// <summary>
    /// Root of a people-counting report. The root element is named "Metrics" after the class, it
    /// has an empty namespace, and five identifying string attributes sit on it.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class Metrics {
        
        private MetricsProperties propertiesField;
        
        private MetricsReportData reportDataField;
        
        private string siteIdField;
        
        private string sitenameField;
        
        private string deviceIdField;
        
        private string devicenameField;
        
        private string divisionIdField;
        
        /// <summary>
        /// Read from a child element named "Properties", which MetricsProperties maps with no
        /// members.
        /// </summary>
        public MetricsProperties Properties {
            get {
                return this.propertiesField;
            }
            set {
                this.propertiesField = value;
            }
        }
        
        public MetricsReportData ReportData {
            get {
                return this.reportDataField;
            }
            set {
                this.reportDataField = value;
            }
        }
        
        /// <summary>
        /// The attribute names are PascalCase, exactly "SiteId", "Sitename", "DeviceId",
        /// "Devicename" and "DivisionId"; a lower-case "siteId" would not match.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string SiteId {
            get {
                return this.siteIdField;
            }
            set {
                this.siteIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Sitename {
            get {
                return this.sitenameField;
            }
            set {
                this.sitenameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DeviceId {
            get {
                return this.deviceIdField;
            }
            set {
                this.deviceIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Devicename {
            get {
                return this.devicenameField;
            }
            set {
                this.devicenameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DivisionId {
            get {
                return this.divisionIdField;
            }
            set {
                this.divisionIdField = value;
            }
        }
    }
    
    /// <summary>
    /// Has no members, so the content of &lt;Properties&gt; is skipped on read and an empty element
    /// is written back.
    /// </summary>
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsProperties {
    }
    
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsReportData {
        /// <summary>
        /// The path to the counts is ReportData, then Report, then Object, then Count, each level a
        /// single child element.
        /// </summary>
        public MetricsReportDataReport Report { get; set; }
    }
    
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsReportDataReport {
        /// <summary>
        /// Read from a child element literally named "Object".
        /// </summary>
        public MetricsReportDataReportObject Object { get; set; }
        /// <summary>
        /// DataType "date" writes only the calendar date in yyyy-MM-dd form. Any time of day set in
        /// code is dropped on write, and a value read back has midnight as its time.
        /// </summary>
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
    
    /// <summary>
    /// One interval's enter and exit counts, with the interval's start time.
    /// </summary>
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType=true)]
    public class MetricsReportDataReportObjectCount {
        /// <summary>
        /// DataType "time" writes only the time of day. The XML carries no date for it, and
        /// Report.Date is the only date in this tree.
        /// </summary>
        [XmlAttribute(DataType="time")]
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Parsed as int: a missing attribute leaves 0, and non-integer text fails the whole
        /// document. Enters and Exits are independent, and nothing here requires them to balance.
        /// </summary>
        [XmlAttribute()]
        public int Enters { get; set; }
        [XmlAttribute()]
        public int Exits { get; set; }
    }
}
