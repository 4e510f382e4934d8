/*
 * Writes text files: it appends lines, copies over read-only targets and exports lists as CSV. The
 * three export methods share one path. The folder is baseDirectory or, when that is null or empty,
 * the user's desktop, and ".csv" is appended if missing. Invalid file-name characters are
 * stripped, then a header row and one row per item are written in one call that replaces any
 * existing file. The two ExportHistory overloads map fixed columns by hand and quote through
 * Escaped, while ExportCsv derives its columns from the properties of T.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Linq;
using Cyvira.Core.Data.ControlOptimization;

namespace Cyvira.Core.Util
{
    public static class FileUtil
    {

        /// <summary>
        /// An existing file gets a newline before the line, and no trailing newline is added. A
        /// missing file is created, along with its folder, holding only the line. Example:
        /// appending "b" to a file holding "a" leaves "a", a newline, then "b".
        /// </summary>
        public static void AppendLine(String path, String line)
        {
            if (File.Exists(path))
            {
                File.AppendAllText(path, Environment.NewLine + line);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, line);
        }

        public static void CopyOverReadonly(String sourceFileName, String destFileName)
        {
            // File.Copy with overwrite fails on a read-only destination, so its attributes are
            // reset to Normal first.
            if (File.Exists(destFileName)) File.SetAttributes(destFileName, FileAttributes.Normal);

            File.Copy(sourceFileName, destFileName, true);
        }

        /// <summary>
        /// Removes each character invalid in a file name, so a '/' in fileName is dropped rather
        /// than naming a subfolder; baseDirectory is not cleaned.
        /// </summary>
        private static String CleanFileName(String fileName)
        {
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), String.Empty));
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote, carriage return or line feed, and
        /// doubles each inner quote. Example: He said "hi", then left becomes "He said ""hi"", then
        /// left". Plain text such as 12.5 comes back unchanged.
        /// </summary>
        private static string Escaped(this String str)
        {
            if (str.Contains(",") || str.Contains("\"") || str.Contains("\r") || str.Contains("\n"))
            {
                var sb = new StringBuilder();
                sb.Append("\"");
                foreach (var nextChar in str)
                {
                    sb.Append(nextChar);
                    if (nextChar == '"')
                        sb.Append("\"");
                }
                sb.Append("\"");
                return sb.ToString();

            }
            return str;

        }

        /// <summary>
        /// Writes one row per optimization result under 25 fixed columns. The header array and the
        /// row values are matched purely by position, so any column added, removed or reordered
        /// must change in both places.
        /// </summary>
        public static void ExportHistory(System.Collections.Immutable.ImmutableList<OptimizationResult> genericList, String fileName, String baseDirectory = null)
        {
            // where to save the file
            var basedir = !String.IsNullOrEmpty(baseDirectory) ? baseDirectory : System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            if (!fileName.EndsWith(".csv"))
                fileName += ".csv";

            //where to save the file
            var filePath = Path.Combine(basedir, CleanFileName(fileName));
            var ccStrings = new List<String>();
            try
            {
                // put header name

                var results = new[]
                {
                    "Timestamp",
                    "ID",
                    "Result",
                    "Mode",
                    "Duration",

                    "TargetTimeConstant",
                    "AsFoundP",
                    "AsFoundI",
                    "AsFoundD",

                    "AsLeftP",
                    "AsLeftI",
                    "AsLeftD",
                    "Valve",
                    "UpOrDown",
                    "Algorithm",
                    "Overshoot",
                    "Delay",
                    "Constant",
                    "Rise",
                    "Bandwidth",
                    "Noise",
                    "ProcessVariableID",
                    "ProcessVariableUnit",
                    "ProcessVariableFinal",
                    "ValveDriveFinal"
                };



                var tempString = String.Join(",", results);

                ccStrings.Add(tempString);

                // The AsLeft columns come from the Performance gains, and the ProcessVariableID
                // column holds Performance.StatisticID. Timestamps use the sortable "s" pattern.
                // Plain ToString() values follow the current culture, so a decimal comma makes
                // Escaped quote the field, while ToStringFull values use the invariant culture.
                var response = genericList.Select(row => String.Join(",",
                    Escaped(row.Timestamp.ToString("s")),
                    Escaped(row.ID.ToString()),
                    Escaped(row.Result.ToString()),
                    Escaped(row.SpeedMode.ToString()),
                    Escaped(row.DurationShort),

                    Escaped(row.TargetTimeConstant.ToString()),
                    Escaped(row.AsFoundPGain.ToString()),
                    Escaped(row.AsFoundIGain.ToString()),
                    Escaped(row.AsFoundDGain.ToString()),

                    Escaped(row.Performance.PGain.ToString()),
                    Escaped(row.Performance.IGain.ToString()),
                    Escaped(row.Performance.DGain.ToString()),
                    Escaped(row.Performance.Valve.ToString()),
                    Escaped(row.Performance.UpOrDown.ToString()),
                    Escaped(row.Performance.AlgorithmName.ToString()),
                    Escaped(row.Performance.Characteristics.Overshoot.ToStringFull()),
                    Escaped(row.Performance.Characteristics.Delay.ToStringFull()),
                    Escaped(row.Performance.Characteristics.Constant.ToStringFull()),
                    Escaped(row.Performance.Characteristics.Rise.ToStringFull()),
                    Escaped(row.Performance.Characteristics.Bandwidth.ToStringFull()),
                    Escaped(row.Performance.Characteristics.Noise.ToStringFull()),
                    Escaped(row.Performance.StatisticID.ToString()),
                    Escaped(row.ProcessVariableUnit),
                    Escaped(row.Performance.FinalProcessVariableValue.ToStringFull()),
                    Escaped(row.Performance.FinalValveDrive.ToStringFull())
                    ));

                ccStrings.AddRange(response);

                // WriteAllLines ends every row with a newline, the last one included, and
                // overwrites any existing file.
                File.WriteAllLines(filePath, ccStrings.ToArray());
            }
            catch (Exception)
            {
                
                throw;
            }
        }

        /// <summary>
        /// Same export as the overload above, for response analysis results: 14 columns matched to
        /// the row values by position. The ProcessVariableUnit column is filled from
        /// SetpointUnitName.
        /// </summary>
        public static void ExportHistory(System.Collections.Immutable.ImmutableList<ResponseAnalysisResult> genericList, String fileName, String baseDirectory = null)
        {

            // where to save the file
            var basedir = !String.IsNullOrEmpty(baseDirectory) ? baseDirectory : System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            if (!fileName.EndsWith(".csv"))
                fileName += ".csv";

            //where to save the file
            var filePath = Path.Combine(basedir, CleanFileName(fileName));
            var ccStrings = new List<String>();
            try
            {
                // put header name

                var results = new[]
                {
                    "Timestamp",
                    "ID",
                    "CollectionTimeSeconds",
                    "SetpointStart",
                    "SetpointTarget",
                    "ProcessVariableUnit",
                    "Termination",
                    "Overshoot",
                    "Delay",
                    "Constant",
                    "Rise",
                    "Bandwidth",
                    "Noise",
                    "Notes"


                };



                var tempString = String.Join(",", results);

                ccStrings.Add(tempString);

                var response = genericList.Select(row => String.Join(",",
                    Escaped(row.Timestamp.ToString("s")),
                    Escaped(row.ID.ToString()),
                    Escaped(row.CollectionTimeSeconds.ToString() ),
                    Escaped(row.SetpointStart.ToStringFull()),
                    Escaped(row.SetpointTarget.ToStringFull()),
                    Escaped(row.SetpointUnitName.ToString()),
                    Escaped(row.Termination.ToString()),
                    
                    Escaped(row.Characteristics.Overshoot.ToStringFull()),
                    Escaped(row.Characteristics.Delay.ToStringFull()),
                    Escaped(row.Characteristics.Constant.ToStringFull()),
                    Escaped(row.Characteristics.Rise.ToStringFull()),
                    Escaped(row.Characteristics.Bandwidth.ToStringFull()),
                    Escaped(row.Characteristics.Noise.ToStringFull()),
                    Escaped(row.Notes.ToString())

                    ));

                ccStrings.AddRange(response);

                File.WriteAllLines(filePath, ccStrings.ToArray());
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Exports any list with one column per property that TypeDescriptor reports for T, in that
        /// order. Unlike the ExportHistory overloads, it quotes every field and doubles inner
        /// quotes, whether or not a field needs it.
        /// </summary>
        public static void ExportCsv<T>(List<T> genericList, String fileName, String baseDirectory = null)
        {
            // where to save the file
            var basedir = !String.IsNullOrEmpty(baseDirectory) ? baseDirectory : System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            if (!fileName.EndsWith(".csv"))
                fileName += ".csv";

            //where to save the file
            var filePath = Path.Combine(basedir, CleanFileName(fileName));
            var ccStrings = new List<String>();
            try
            {
                // here's the magic
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'TypeDescriptor.GetProperties(object)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                var typeDescriptionProperties = TypeDescriptor.GetProperties(typeof(T)).OfType<PropertyDescriptor>();
#pragma warning restore CA1416 // This call site is reachable on all platforms

                // put header name
                var header = String.Join(",", typeDescriptionProperties.ToList().Select(x => x.Name));
                ccStrings.Add(header);

                // Splits the header back into property names and looks each one up by reflection
                // on the row's runtime type. Example: a row with Name = pump "A" and Count = 2
                // becomes "pump ""A""","2".
                var response = genericList.Select(row => String.Join(",", header.Split(',')
                                                                .Select(a => $"\"{row.GetType().GetProperty(a).GetValue(row, null).ToString().Replace("\"", "\"\"")}\"")));

                ccStrings.AddRange(response);

                File.WriteAllLines(filePath, ccStrings.ToArray());
            }
            catch (Exception)
            {
                throw;
            }
        }
       
    }
}
