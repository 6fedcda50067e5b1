/*
 * Models a sale transaction and writes it out as pipe-delimited text lines. venta.ToString puts
 * the header and main body on the first line, then writes every article line, every tax line and
 * every payment line, in that order. Each record class inherits DalvifenHelper so it can call the
 * shared formatters without qualifying them. The same helpers serve the closing-summary classes.
 * Amounts are written as integers times 1000, percentages as integers times 100, dates as yyyyMMdd
 * and times as HHmmss.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DordeTor.Dalvifen.Models
{
    public class venta
    {
        #region PROPERTIES

        public cabeceraTransaccion? cabeceraTransaccion { get; set; }
        public cuerpoPrincipal? cuerpoPrincipal { get; set; }
        public List<lineasDeArticulos>? lineasDeArticulos { get; set; }
        public List<lineasDeFormasDePago>? lineasDeFormasDePago { get; set; }
        public List<lineasDeImpuestos>? lineasDeImpuestos { get; set; }

        #endregion

        #region SYSTEM OVERRIDE

        /// <summary>
        /// All three lists must be non-null, since each is walked with foreach. Tax lines are
        /// written before payment lines, even though the payment list is declared first.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            // Header and main body on one line
            stringBuilder.AppendLine(cabeceraTransaccion?.ToString() + "|" + cuerpoPrincipal?.ToString());

            foreach (var linea in lineasDeArticulos)
            {
                stringBuilder.AppendLine(linea.ToString());
            }

            foreach (var linea in lineasDeImpuestos)
            {
                stringBuilder.AppendLine(linea.ToString());
            }

            foreach (var linea in lineasDeFormasDePago)
            {
                stringBuilder.AppendLine(linea.ToString());
            }

            return stringBuilder.ToString();
        }

        #endregion

    }

    /// <summary>
    /// Base class whose only role is to give every record class the static formatters, so their
    /// ToString methods read uniformly.
    /// </summary>
    public class DalvifenHelper
    {
        /// <summary>
        /// Scales by 1000, and Convert.ToInt32 then rounds to the nearest integer with ties going
        /// to even. So 1.2344 becomes "1234", 1.2345 becomes "1234" (1234.5 rounds down to even),
        /// and -3.5 becomes "-3500". A scaled value outside the Int32 range, beyond about
        /// ±2147483.647, throws OverflowException. The output has no decimal separator.
        /// </summary>
        public static string SerializeMoney(decimal number)
        {
            return Convert.ToInt32(number * 1000).ToString();
        }

        /// <summary>
        /// Scales by 100 with the same rounding and overflow rules: 21 becomes "2100" and 7.5
        /// becomes "750".
        /// </summary>
        public static string SerializePercentage(decimal percentageNumber)
        {
            return Convert.ToInt32(percentageNumber * 100).ToString();
        }

        /// <summary>
        /// Always produces eight digits of year, month and day, and ignores the time part.
        /// </summary>
        public static string SerializeDate(DateTime date)
        {
            return date.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Uses the 24-hour clock, so 9 PM gives "21....", and ignores the date part.
        /// </summary>
        public static string SerializeTime(DateTime date)
        {
            return date.ToString("HHmmss");
        }
    }

    public class cabeceraTransaccion : DalvifenHelper
    {
        /// <summary>
        /// Written as the first field of every sale record line. The closing-summary header uses
        /// 11008 in the same position.
        /// </summary>
        public const int COD_TRANSACC = 11004;

        public DateTime FECHA_REAL { get; set; }
        public DateTime HORA_REAL { get; set; }

        #region SYSTEM OVERRIDE
        public override string ToString()
        {
            return $"{COD_TRANSACC}|{SerializeDate(FECHA_REAL)}|{SerializeTime(HORA_REAL)}";
        }
        #endregion
      
    }

    public class cuerpoPrincipal : DalvifenHelper
    {
        public string ID_REGISTRO_T { get; set; }
        public int CD_TICKET { get; set; }
        public DateTime FECHA_CONTABLE { get; set; }
        public int TIPO_VENTA { get; set; }
        public int TIPO_CLIENTE { get; set; }
        public string? ORIGEN { get; set; }
        public string? DESTINO { get; set; }
        public string? NUMVUELO { get; set; }
        public decimal IMPNETO_T { get; set; }
        public decimal IMPBRUTO_T { get; set; }
        public decimal IMPIMPUESTOS_T { get; set; }
        public decimal IMPDESCUENTO_T { get; set; }
        public decimal PERC_DESCUENTO_T { get; set; }
        /// <summary>
        /// NL_ARTICULO, NL_IMPUESTO and NL_FORMAPAGO are written exactly as set. They are not
        /// compared here with the lengths of the line lists.
        /// </summary>
        public int NL_ARTICULO { get; set; }
        public int NL_IMPUESTO { get; set; }
        public int NL_FORMAPAGO { get; set; }
        /// <summary>
        /// A decimal count that goes through SerializeMoney, so 3 articles are written as "3000".
        /// </summary>
        public decimal N_ARTICULOS { get; set; }
        public string? CODNACIONALIDAD { get; set; }
        public string? COD_AENACLI { get; set; }
        public string? COD_TARJETA { get; set; }
        public string? COD_CLIE_PAX { get; set; }
        public string? CORREO_PAX { get; set; }
        public string? STATUS_PAX { get; set; }
        /// <summary>
        /// A preformatted string written verbatim, unlike FECHA_CONTABLE, which goes through
        /// SerializeDate.
        /// </summary>
        public string? FECHA_VUELO { get; set; }
        public string? NUM_SEAT { get; set; }
        public string? NUM_CHECKIN { get; set; }
        public decimal IMPDESCUENTO2_T { get; set; }
        public decimal PERC_DESCUENTO2_T { get; set; }
        public decimal IMPDESCUENTO3_T { get; set; }
        public decimal PERC_DESCUENTO3_T { get; set; }

        #region SYSTEM OVERRIDE
        /// <summary>
        /// Writes 30 fields. Null strings give empty fields, and text goes in unescaped, so text
        /// values must not contain "|" or line breaks. Discounts appear three times, each as a
        /// money amount plus a percentage.
        /// </summary>
        public override string ToString()
        {
            return $"{ID_REGISTRO_T}|{CD_TICKET}|{SerializeDate(FECHA_CONTABLE)}|{TIPO_VENTA}|{TIPO_CLIENTE}|{ORIGEN}|{DESTINO}|{NUMVUELO}|{SerializeMoney(IMPNETO_T)}|{SerializeMoney(IMPBRUTO_T)}|{SerializeMoney(IMPIMPUESTOS_T)}|{SerializeMoney(IMPDESCUENTO_T)}|{SerializePercentage(PERC_DESCUENTO_T)}|{NL_ARTICULO}|{NL_IMPUESTO}|{NL_FORMAPAGO}|{SerializeMoney(N_ARTICULOS)}|{CODNACIONALIDAD}|{COD_AENACLI}|{COD_TARJETA}|{COD_CLIE_PAX}|{CORREO_PAX}|{STATUS_PAX}|{FECHA_VUELO}|{NUM_SEAT}|{NUM_CHECKIN}|{SerializeMoney(IMPDESCUENTO2_T)}|{SerializePercentage(PERC_DESCUENTO2_T)}|{SerializeMoney(IMPDESCUENTO3_T)}|{SerializePercentage(PERC_DESCUENTO3_T)}";
        }
        #endregion
    }

    public class lineasDeArticulos : DalvifenHelper
    {
        public int ID_REGISTRO_A { get; set; }
        public string? CD_ARTICULO { get; set; }
        public string? DESC_CORTA { get; set; }
        public string? TIPO_FAMILIA { get; set; }
        public string? TIPO_SUBFAMILIA { get; set; }
        public decimal IMPNETO_A { get; set; }
        public decimal IMPBRUTO_A { get; set; }
        public int TIPO_UDS { get; set; }
        /// <summary>
        /// UDS is a decimal quantity scaled by 1000, so 1.5 units becomes "1500".
        /// </summary>
        public decimal UDS { get; set; }
        public decimal IMPVENTA_A { get; set; }
        public string? CD_PROMOCIÓN { get; set; }
        public decimal PERC_DESCUENTO_A { get; set; }
        public decimal IMPDESCUENTO_A { get; set; }
        public int TIPO_FISCAL { get; set; }
        public decimal PERC_IMPUESTO_A { get; set; }
        public decimal IMP_IMPUESTO_A { get; set; }
        public string? CD_PROMOCIÓN_2 { get; set; }
        public string? CD_PROMOCIÓN_3 { get; set; }
        public decimal PERC_DESCUENTO2_A { get; set; }
        public decimal IMPDESCUENTO2_A { get; set; }
        public decimal PERC_DESCUENTO3_A { get; set; }
        public decimal IMPDESCUENTO3_A { get; set; }

        #region OVERRIDE

        /// <summary>
        /// Writes 22 fields that mix both scales. PERC_IMPUESTO_A = 21 becomes "2100" (times 100),
        /// and IMP_IMPUESTO_A = 2.1 also becomes "2100" (times 1000), so field position alone tells
        /// them apart.
        /// </summary>
        public override string ToString()
        {
            return $"{ID_REGISTRO_A}|{CD_ARTICULO}|{DESC_CORTA}|{TIPO_FAMILIA}|{TIPO_SUBFAMILIA}|{SerializeMoney(IMPNETO_A)}|{SerializeMoney(IMPBRUTO_A)}|{TIPO_UDS}|{SerializeMoney(UDS)}|{SerializeMoney(IMPVENTA_A)}|{CD_PROMOCIÓN}|{SerializePercentage(PERC_DESCUENTO_A)}|{SerializeMoney(IMPDESCUENTO_A)}|{TIPO_FISCAL}|{SerializePercentage(PERC_IMPUESTO_A)}|{SerializeMoney(IMP_IMPUESTO_A)}|{CD_PROMOCIÓN_2}|{CD_PROMOCIÓN_3}|{SerializePercentage(PERC_DESCUENTO2_A)}|{SerializeMoney(IMPDESCUENTO2_A)}|{SerializePercentage(PERC_DESCUENTO3_A)}|{SerializeMoney(IMPDESCUENTO3_A)}";

        }

        #endregion
    }

    public class lineasDeImpuestos : DalvifenHelper
    {
        public int ID_REGISTRO_I { get; set; }
        public int TIPO_IMPUESTO { get; set; }
        public decimal PERC_IMPUESTO_I { get; set; }
        public decimal IMPIMPUESTO_I { get; set; }

        #region OVERRIDE

        public override string ToString()
        {
            // A line with a 10 percent rate and a 4.5 tax amount becomes "id|type|1000|4500".
            return $"{ID_REGISTRO_I}|{TIPO_IMPUESTO}|{SerializePercentage(PERC_IMPUESTO_I)}|{SerializeMoney(IMPIMPUESTO_I)}";

        }

        #endregion
    }

    public class lineasDeFormasDePago : DalvifenHelper
    {
        public int ID_REGISTRO_P { get; set; }
        public int TIPO_PAGO { get; set; }
        public string? CD_CLIENTE { get; set; }
        public int ID_TICKET_DESCUENTO { get; set; }
        public decimal IMPBRUTO_P { get; set; }

        public override string ToString()
        {
            // The gross amount is scaled by 1000, and a null CD_CLIENTE leaves an empty field
            // between the pipes.
            return $"{ID_REGISTRO_P}|{TIPO_PAGO}|{CD_CLIENTE}|{ID_TICKET_DESCUENTO}|{SerializeMoney(IMPBRUTO_P)}";
        }
    }

}
