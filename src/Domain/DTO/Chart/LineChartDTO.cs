/*
 * Carries a line chart's title, subtitle, data series and category labels for display.
 */
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.DTO.Chart
{
public class LineChartDTO
    {
        public String Title { get; set; }

        public String Subtitle { get; set; }

        public ICollection<DataLineChartDTO> Serie { get; set; }

        public ICollection<string> Category { get; set; }


    }
}
