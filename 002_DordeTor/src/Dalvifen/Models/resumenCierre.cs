/*
 * Builds the closing-summary record as pipe-delimited text. resumenCierre.ToString writes the
 * header and main body joined by "|" on the first line, then one line per aggregation entry. Each
 * part formats itself through the static helpers inherited from DalvifenHelper, which is declared
 * with the sale model. Amounts become integers scaled by 1000, dates become yyyyMMdd and times
 * become HHmmss. All three properties must be filled before ToString is called.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DordeTor.Dalvifen.Models
{
    public class resumenCierre
    {
        #region PROPERTIES
        public cabeceraTransaccionResumen? cabeceraTransaccion { get; set; }
        public cuerpoPrincipalResumen? cuerpoPrincipal { get; set; }
        public List<lineasDeAgregacion>? lineasDeAgregacions { get; set; }
        
        #endregion

        #region SYSTEM OVERRIDE
        /// <summary>
        /// lineasDeAgregacions must be non-null for the foreach. An empty list gives only the
        /// header-and-body line. If the header or body is null, its side of the "|" is left empty.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            // Header and main body on one line
            stringBuilder.AppendLine(cabeceraTransaccion?.ToString() + "|" +  cuerpoPrincipal?.ToString());

            // AppendLine ends every line with Environment.NewLine, including the last one, so the
            // result always ends with a line break.
            foreach (var linea in lineasDeAgregacions)
            {
                stringBuilder.AppendLine(linea.ToString());
            }

            return stringBuilder.ToString();
        }

        #endregion

    }   

    public class cabeceraTransaccionResumen : DalvifenHelper
    {
        /// <summary>
        /// Written as the first field of the summary header. The sale header in venta.cs writes
        /// 11004 in the same position.
        /// </summary>
        public const int COD_TRANSACC = 11008;

        /// <summary>
        /// Only the date part is written, through SerializeDate.
        /// </summary>
        public DateTime FECHA_REAL { get; set; }
        /// <summary>
        /// Only the time of day is written: 14:05:09 becomes "140509" and the date part is dropped.
        /// </summary>
        public DateTime HORA_REAL { get; set; }
        #region SYSTEM OVERRIDE

        public override string ToString()
        {
            return $"{COD_TRANSACC}|{SerializeDate(FECHA_REAL)}|{SerializeTime(HORA_REAL)}";
        }
        #endregion

    }

    public class cuerpoPrincipalResumen : DalvifenHelper
    {
        /// <summary>
        /// This member is a plain field, not a property. It is written verbatim as the first body
        /// field, and a null value gives an empty field.
        /// </summary>
        public string ID_REGISTRO_T;
        public int CD_OP { get; set; }
        public DateTime FECHA_CONTABLE { get; set; }
        public int CD_TICKET_I { get; set; }
        public int CD_TICKET_F { get; set; }
        public int N_VENTAS { get; set; }
        public decimal IMPBRUTO_V { get; set; }
        public decimal IMPNETO_V { get; set; }
        public decimal IMPDESCUENTO_V { get; set; }
        public int N_DEVOLUCIONES { get; set; }
        public decimal IMPBRUTO_D { get; set; }
        public decimal IMPNETO_D { get; set; }
        public decimal IMPDESCUENTO_D { get; set; }
        public int N_ANULACIONES { get; set; }
        public decimal IMPBRUTO_A { get; set; }
        public decimal IMPNETO_A { get; set; }
        public decimal IMPDESCUENTO_A { get; set; }
        public int N_A_DEVOLUCION { get; set; }
        public decimal IMPBRUTO_AD { get; set; }
        public decimal IMPNETO_AD { get; set; }
        public decimal IMPDESCUENTO_AD { get; set; }
        public int N_CANCELACIONES { get; set; }
        public decimal IMPBRUTO_C { get; set; }
        public int NUM_REG_01 { get; set; }

        #region SYSTEM OVERRIDE
        /// <summary>
        /// Writes 24 fields in a fixed order. Counts and ticket numbers go out as plain integers,
        /// and amounts go through SerializeMoney, so IMPBRUTO_V = 12.345 becomes "12345".
        /// Reordering this string changes the record layout.
        /// </summary>
        public override string ToString()
        {
            return $"{ID_REGISTRO_T}|{CD_OP}|{SerializeDate(FECHA_CONTABLE)}|{CD_TICKET_I}|{CD_TICKET_F}|{N_VENTAS}|{SerializeMoney(IMPBRUTO_V)}|{SerializeMoney(IMPNETO_V)}|{SerializeMoney(IMPDESCUENTO_V)}|{N_DEVOLUCIONES}|{SerializeMoney(IMPBRUTO_D)}|{SerializeMoney(IMPNETO_D)}|{SerializeMoney(IMPDESCUENTO_D)}|{N_ANULACIONES}|{SerializeMoney(IMPBRUTO_A)}|{SerializeMoney(IMPNETO_A)}|{SerializeMoney(IMPDESCUENTO_A)}|{N_A_DEVOLUCION}|{SerializeMoney(IMPBRUTO_AD)}|{SerializeMoney(IMPNETO_AD)}|{SerializeMoney(IMPDESCUENTO_AD)}|{N_CANCELACIONES}|{SerializeMoney(IMPBRUTO_C)}|{NUM_REG_01}"; 

        }
        #endregion

    }

    public class lineasDeAgregacion : DalvifenHelper
    {
        public int ID_REGISTRO { get; set; }
        public string TIPO_FAMILIA { get; set; }
        public string TIPO_SUBFAMILIA { get; set; }
        public int TIPO_FISCAL { get; set; }
        /// <summary>
        /// The article quantities here are decimals, and they are also passed through
        /// SerializeMoney, so a quantity of 2 is written as "2000".
        /// </summary>
        public decimal ARTICULOS_V { get; set; }
        public decimal IMPBRUTO_VSFZ { get; set; }
        public decimal IMPNETO_VSFZ { get; set; }
        public decimal IMPDESCUENTO_VSFZ { get; set; }
        public decimal ARTICULOS_D { get; set; }
        public decimal IMPBRUTO_DSFZ { get; set; }
        public decimal IMPNETO_DSFZ { get; set; }
        public decimal IMPDESCUENTO_DSFZ { get; set; }
        public decimal ARTICULOS_A { get; set; }
        public decimal IMPBRUTO_ASFZ { get; set; }
        public decimal IMPNETO_ASFZ { get; set; }
        public decimal IMPDESCUENTO_ASFZ { get; set; }
        public decimal ARTICULOS_AD { get; set; }
        public decimal IMPBRUTO_ADSFZ { get; set; }
        public decimal IMPNETO_ADSFZ { get; set; }
        public decimal IMPDESCUENTO_ADSFZ { get; set; }

        #region OVERRIDE

        /// <summary>
        /// Writes 20 fields: four identifier and type fields as given, then 16 quantity and amount
        /// fields, each scaled by 1000.
        /// </summary>
        public override string ToString()
        {
            return $"{ID_REGISTRO}|{TIPO_FAMILIA}|{TIPO_SUBFAMILIA}|{TIPO_FISCAL}|{SerializeMoney(ARTICULOS_V)}|{SerializeMoney(IMPBRUTO_VSFZ)}|{SerializeMoney(IMPNETO_VSFZ)}|{SerializeMoney(IMPDESCUENTO_VSFZ)}|{SerializeMoney(ARTICULOS_D)}|{SerializeMoney(IMPBRUTO_DSFZ)}|{SerializeMoney(IMPNETO_DSFZ)}|{SerializeMoney(IMPDESCUENTO_DSFZ)}|{SerializeMoney(ARTICULOS_A)}|{SerializeMoney(IMPBRUTO_ASFZ)}|{SerializeMoney(IMPNETO_ASFZ)}|{SerializeMoney(IMPDESCUENTO_ASFZ)}|{SerializeMoney(ARTICULOS_AD)}|{SerializeMoney(IMPBRUTO_ADSFZ)}|{SerializeMoney(IMPNETO_ADSFZ)}|{SerializeMoney(IMPDESCUENTO_ADSFZ)}";

        }

        #endregion
    }
}
