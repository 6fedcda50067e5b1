/*
 * Shape of a job reply's JSON body, copied onto a stored job result row.
 */
using System;

namespace DordeTor.ObnoFen_Pegaso.Models
{
  public class JobResult
  {
    public DateTime elaboratedOn { get; set; }
    public string pegasoOrderNumber { get; set; }
    public string status { get; set; }
    public string error { get; set; }
  }
}
