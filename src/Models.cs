/*
 * Shared types for views and JSON replies: a search mode flag, a text and value pair for drop-down
 * lists, paging figures and a status, message and data response.
 */
using System;
using System.Web;

namespace eCoSticker
{
    public enum SearchMode
    {
        basic = 0,
        advance = 1
        }

    public class DropDownObject
    {
        public string Text { get; set; }
        public string Value { get; set; }

    }

    public class PageInfo
    {
        public int TotalRecord { get; set; }
        public int CurrentPage { get; set; }

        public int RecordPerPage { get; set; }

        public int LastPage
        {

            get
            {
                // Total over page size, rounded up: 25 records at 10 per page gives 2.5, then 3; a
                // page size of 0 gives 0.
                double d_result = (this.RecordPerPage == 0 ? 0 : Convert.ToDouble(this.TotalRecord) / Convert.ToDouble(this.RecordPerPage));

                d_result = Math.Ceiling(d_result);

                int result = Convert.ToInt32(d_result);

                return result;
            }
        }


    }

    public class ResponseObject
    {
        public string status { get; set; }
        public string message { get; set; }

        public object data { get; set; }

        public object optional { get; set; }

    }



}
