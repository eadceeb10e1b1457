/*
 * Structured API error with a numeric code, a message and a list of Detail entries, each a type
 * URL and a value.
 */
using System.Collections.Generic;

namespace Quavefen.Models
{
    public class ErrorResponseModel
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public List<Detail> Details { get; set; }
    }

    public class Detail
    {
        public string TypeUrl { get; set; }
        public string Value { get; set; }
    }
}
