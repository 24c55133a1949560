/*
 * Builds a DataTableRequestDTO from a posted form: length, start offset, search value, draw
 * counter and report filter. Each field is copied only when its form entry is present and
 * non-empty, so missing keys leave the DTO's defaults in place. Length and start are converted to
 * integers, and the other fields are taken from the form unconverted.
 */
using LorveNo.Domain.DTO;
using System;
using Microsoft.AspNetCore.Http;

namespace LorveNo.Parsers
{
public static class DataTableParser
    {
        public static DataTableRequestDTO FormPost(IFormCollection form)
        {
            var dataTable = new DataTableRequestDTO();

            if (!String.IsNullOrEmpty(form["length"]))
            {
                dataTable.Length = Convert.ToInt32(form["length"]);
            }
            if (!String.IsNullOrEmpty(form["start"]))
            {
                dataTable.Start = Convert.ToInt32(form["start"]);
            }
            if (!String.IsNullOrEmpty(form["search[value]"]))
            {
                dataTable.Search = form["search[value]"];
            }
            if (!String.IsNullOrEmpty(form["draw"]))
            {
                dataTable.Draw = form["draw"];
            }
            if (!String.IsNullOrEmpty(form["report"]))
            {
                dataTable.Filter = form["report"];
            }

            return dataTable;
            
        }
    }
}
