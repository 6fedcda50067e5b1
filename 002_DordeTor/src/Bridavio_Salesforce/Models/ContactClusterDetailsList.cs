using System;
using System.Collections.Generic;

namespace DordeTor.Bridavio_Salesforce.Models
{
    /// <summary>
    /// One page of the query on BELTELOR_Contact_Cluster_Detail__c. While done is false,
    /// nextRecordsUrl names the next page; totalSize counts the records of all pages.
    /// </summary>
    public class ContactClusterDetailsList
    {
        public int totalSize { get; set; }
        public bool done { get; set; }
        public string nextRecordsUrl { get; set; }
        public List<ContactClusterDetailRecord> records { get; set; }
    }

    /// <summary>
    /// A contact's membership of a cluster; BELTELOR_Contact_Id_Ipos__c is the HQR ContactId.
    /// </summary>
    public class ContactClusterDetailRecord
    {
        public string Id { get; set; }
        public string BELTELOR_ContactCluster__c { get; set; }
        public Guid BELTELOR_Contact_Id_Ipos__c { get; set; }
        public bool BELTELOR_isEnabled__c { get; set; }
        public DateTime LastModifiedDate { get; set; }
    }
}
