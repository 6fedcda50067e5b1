/*
 * Splits one fixed-width barcode string into named text fields by cutting fixed character
 * positions. The constructor does all the work, and the properties only hold the slices. Only the
 * passenger-name slice is changed after cutting: its slashes become spaces. Every other slice
 * keeps its padding as it stands.
 */
using System;

namespace DordeTor.Dalvifen
{
    public class FlightInfo
    {
        #region PROPERTIES

        public string FormatCode { get; set; }
        public string? NumberOfSegments { get; set; }
        public string? PassengerName { get; set; }
        public string? ElectronicTicketIndicator { get; set; }
        public string? OperatingCarrierPNR { get; set; }
        public string? FromCity { get; set; }
        public string? ToCity { get; set; }
        public string? OperatingCarrierDesignator { get; set; }
        public string? FlightNumber { get; set; }
        public string? DayOfFlight { get; set; }
        public string? CompartmentCode { get; set; }
        public string? SeatNumber { get; set; }
        public string? CheckInSequenceNumber { get; set; }
        public string? PassengerStatus { get; set; }

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// The input must be at least 58 characters long, because the last slice starts at index
        /// 57. A shorter or null string makes Substring throw. Characters after index 57 are
        /// ignored.
        /// </summary>
        public FlightInfo(string barcode)
        {
            FormatCode = barcode.Substring(0, 1);
            NumberOfSegments = barcode.Substring(1, 1);
            // Characters 2 to 21 form the name, for example "SURNAME/GIVEN" followed by padding,
            // which becomes "SURNAME GIVEN" with the trailing spaces kept.
            PassengerName = barcode.Substring(2, 20).Replace("/", " ");
            ElectronicTicketIndicator = barcode.Substring(22, 1);
            OperatingCarrierPNR = barcode.Substring(23, 7);
            FromCity = barcode.Substring(30, 3);
            ToCity = barcode.Substring(33, 3);
            OperatingCarrierDesignator = barcode.Substring(36, 3);
            FlightNumber = barcode.Substring(39, 5);
            DayOfFlight = barcode.Substring(44, 3);
            CompartmentCode = barcode.Substring(47, 1);
            SeatNumber = barcode.Substring(48, 4);
            CheckInSequenceNumber = barcode.Substring(52, 5);
            PassengerStatus = barcode.Substring(57, 1);
        }

        #endregion

    }
}
