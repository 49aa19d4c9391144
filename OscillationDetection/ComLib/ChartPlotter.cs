using System.Globalization;
using System.Text;

namespace OscillationDetection.ComLib
{
    public static class ChartPlotter
    {
        public static string CreateReport(string fileName, string title, List<Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>>>?
            TimeSeriesGroup, int ImgWidth, int OnePlotHeight, DateTime VerticalLineTime, DateTime StartTime,
            List<Tuple<string, List<Tuple<IEnumerable<(double x, double y)>, string>>>>? XYDataGroup
            )
        {
            var html = new StringBuilder();
            var header = @"<!DOCTYPE html>
<html><head><title>Event Data Plot</title>
<script src=""https://cdn.jsdelivr.net/npm/chart.js""></script>
<script src=""https://cdn.jsdelivr.net/npm/moment@2.29.1/moment.min.js""></script>
<script src=""https://cdn.jsdelivr.net/npm/chartjs-adapter-date-fns/dist/chartjs-adapter-date-fns.bundle.min.js""></script>
<script src=""https://cdn.jsdelivr.net/npm/chartjs-adapter-moment@1.0.0""></script>
</head><body align='center'><b>" + title + "</b>" + "<script>"
               ;
            html.AppendLine(header);
            if (TimeSeriesGroup != null)
            {
                foreach (var ys in TimeSeriesGroup)
                {
                    html.AppendLine(Get1ChartScript_Timestamp(ys, StartTime, ImgWidth, OnePlotHeight));
                }
            }

            if (XYDataGroup != null)
            {
                foreach (var d in XYDataGroup)
                {
                    html.AppendLine(Get1ChartScript_XY(d, ImgWidth, OnePlotHeight));
                }
            }
            html.AppendLine(@"</script></body></html>");
            var writer = new StreamWriter(fileName);
            {
                writer.WriteLine(html.ToString());
                writer.Close();
            }
            return "";
        }

        private static Random rnd = new Random();
        private static int MaxColor = 220;

        private static string Get1ChartScript_Timestamp(
            Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>> //list of (timeseries, fuction of getting value, DataSeriesName)
                ChartData,
            DateTime StartTime, int width, int height)
        {
            var script = "";
            var yLabelPlace = ChartData.Item1;
            StringBuilder dataVariableDeclaration = new StringBuilder();
            //Temporary Chart Obj Variable name use a GUID
            var datasetsSetup = new StringBuilder(); //JSON format
            string datasetsSetupVariableName = GetNextVariableName();
            datasetsSetup.AppendLine("const " + datasetsSetupVariableName + @"={datasets:[");
            DateTime MinTime = DateTime.MaxValue, MaxTime = DateTime.MinValue;
            foreach (var series in ChartData.Item2)
            {
                var seriesVariableName = GetNextVariableName();
                var DataName = series.Item3;
                dataVariableDeclaration.AppendLine("const " + seriesVariableName + "=[");
                foreach (var p in series.Item1)
                {
                    var t = p.TimeStamp;
                    var v = series.Item2(p);
                    if (t.CompareTo(StartTime) < 0)
                        continue;
                    dataVariableDeclaration.AppendLine($"{{x:'{t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}', y:{v.ToString("F8", CultureInfo.InvariantCulture)} }},");
                    if (MaxTime < t) MaxTime = t;
                    if (MinTime > t) MinTime = t;
                }
                dataVariableDeclaration.AppendLine("];");
                datasetsSetup.AppendLine($"{{label:'{DataName}',data:{seriesVariableName},borderColor:'{GetNextColorString()}',pointRadius:0, showLine:true,borderWidth:1}},");
            }

            datasetsSetup.AppendLine("]};");


            var chartObjDeclaration = GetNextVariableName();
            var chartObjScript = $"const {chartObjDeclaration} =" +
                $"{{type:'scatter',data:{datasetsSetupVariableName}," +
                $"options:{{scales:{{x:{{type:'time',time:{{displayFormats: {{ second: 'HH:mm:ss',minute:'HH:mm',hour:'YYYY-MM-DD HH:mm',day:'YYYY-MM-DD' }},tooltipFormat:'YYYY-MM-DD HH:mm:ss.SSS'}},title: {{display:true,text: 'Time ({MinTime.ToString("yyyy-MM-dd")})'}} }},y: {{title: {{display: true,text: '{yLabelPlace}' }} }} }}  }}  }};";


            var htmlObjDeclaration = GetNextVariableName();
            var htmlObjScript = $"const {htmlObjDeclaration}=" +
                $"document.createElement('canvas');{htmlObjDeclaration}.style=\"max-width:{width}px;max-height:{height}px;min-width:{width}px;min-height:{height}px;\";" +
                $" document.body.appendChild({htmlObjDeclaration});" +
                $" new Chart({htmlObjDeclaration}, {chartObjDeclaration});";

            script += $@"{dataVariableDeclaration}
 {datasetsSetup}
{chartObjScript}
{htmlObjScript}";

            return script;
        }

        private static string Get1ChartScript_XY(Tuple<string, List<Tuple<IEnumerable<(double x, double y)>, string>>> ChartData, int width, int height)
        {
            var script = "";
            var yLabelPlace = ChartData.Item1;
            StringBuilder dataVariableDeclaration = new StringBuilder();

            //Temporary Chart Obj Variable name use a GUID
            var datasetsSetup = new StringBuilder(); //JSON format
            string datasetsSetupVariableName = GetNextVariableName();
            datasetsSetup.AppendLine("const " + datasetsSetupVariableName + @"={datasets:[");
            foreach (var series in ChartData.Item2)
            {
                var seriesVariableName = GetNextVariableName();
                var DataName = series.Item2;
                dataVariableDeclaration.AppendLine("const " + seriesVariableName + "=[");
                foreach (var p in series.Item1)
                {
                    var x = p.x;
                    var y = p.y;
                    dataVariableDeclaration.AppendLine($"{{x:'{x.ToString("F8", CultureInfo.InvariantCulture)}', y:{y.ToString("F8", CultureInfo.InvariantCulture)} }},");
                }
                dataVariableDeclaration.AppendLine("];");
                datasetsSetup.AppendLine($"{{label:'{DataName}',data:{seriesVariableName},borderColor:'{GetNextColorString()}',pointRadius:0, showLine:true,borderWidth:1}},");
            }

            datasetsSetup.AppendLine("]};");


            var chartObjDeclaration = GetNextVariableName();
            var chartObjScript = $"const {chartObjDeclaration} =" +
                $"{{type:'scatter',data:{datasetsSetupVariableName}," +
                $"options:{{scales:{{"
                + $"y: {{title: {{display: true,text: '{yLabelPlace}' }} }} }}  }}  }};";


            var htmlObjDeclaration = GetNextVariableName();
            var htmlObjScript = $"const {htmlObjDeclaration}=" +
                $"document.createElement('canvas');{htmlObjDeclaration}.style=\"max-width:{width}px;max-height:{height}px;min-width:{width}px;min-height:{height}px;\";" +
                $" document.body.appendChild({htmlObjDeclaration});" +
                $" new Chart({htmlObjDeclaration}, {chartObjDeclaration});";

            script += $@"{dataVariableDeclaration}
 {datasetsSetup}
{chartObjScript}
{htmlObjScript}";

            return script;
        }
        private static string GetNextColorString() { return $"rgb({rnd.Next(MaxColor)},{rnd.Next(MaxColor)},{rnd.Next(MaxColor)})"; }
        private static string GetNextVariableName() { return "V" + Guid.NewGuid().ToString().Replace('-', '_'); }
    }
}
