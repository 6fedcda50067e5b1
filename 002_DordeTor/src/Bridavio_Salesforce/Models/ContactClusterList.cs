/*
 * Holds one page of the query answer on BELTELOR_Contact_Cluster__c. Unlike
 * ContactClusterDetailsList it has no totalSize, so the record count is known only after walking
 * every page until done is true.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Bridavio_Salesforce.Models
{
    /// <summary>
    /// Answer of the query on BELTELOR_Contact_Cluster__c.
    /// </summary>
    public class ContactClusterList
    {
        public bool done { get; set; }
        public string nextRecordsUrl { get; set; }
        public List<ContactClusterRecord> records { get; set; }
    }

    public class ContactClusterRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool BELTELOR_isActive__c { get; set; }
        public string BELTELOR_Notes__c { get; set; }
        public DateTime LastModifiedDate { get; set; }
    }
}
