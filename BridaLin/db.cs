/*
 * Reads film and drama listings from MySQL in pages and increments per-row counters. Callers get a
 * connection from getConnection, open it with TryConnect, then pass it to the query methods. Each
 * query method builds SQL from the shared select strings, fills a DataTable on a worker thread and
 * hands it to the matching widget factory. Query methods catch every exception, log it with _Err
 * and return null, so callers must treat null as failure. The four counter methods have no catch,
 * so their exceptions reach the caller.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace BridaLin
{
    class db
    {
        /// <summary>
        /// Writes the full exception text, stack trace included, to debug output; nothing is
        /// rethrown.
        /// </summary>
        public static void _Err(Exception exception) => Debug.Print(exception.ToString());

        public static MySqlConnection getConnection() {
            try {
                // The BRIDALIN_DB environment variable wins when set; the built-in string is used
                // only when it is null. The connection is created but not opened here, and a
                // malformed string makes this method return null.
                return new MySqlConnection(Environment.GetEnvironmentVariable("BRIDALIN_DB") ?? "Server=db.example;Port=3306;Database=films_db;Uid=app_user;Pwd=<password>;Connection Timeout=100;CharSet=utf8");
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }
        public static async Task TryConnect(MySqlConnection con) {
            try {
                // An open failure is only logged, so the connection may still be closed
                // afterwards. A null connection also ends up here as a logged exception.
                await con.OpenAsync();
            }
            catch (Exception ex) {
                _Err(ex);
            }
        }

        /// <summary>
        /// Page size for every listing: each page holds 8 rows, so page n starts at offset n * 8. For
        /// example, pageIndex 2 gives "limit 16, 8".
        /// </summary>
        private static readonly int elementsNum = 8;
        private static readonly string FilmsTable = "Films";
        private static readonly string DramasTable = "Dramas";
        private static readonly string DramaPartsTable = "DramaParts";
        private static readonly string CategoriesTable = "Categories";
        private static readonly string QualitiesTable = "Qualities";
        private static readonly string SubtitlesTable = "Subtitles";
        /// <summary>
        /// Inner joins drop any film whose CategoryID, QualityID or SubtitleID has no matching row.
        /// The column order here is the column order of the resulting DataTable.
        /// </summary>
        private static readonly string MainCommand = "select " + FilmsTable + ".ID, " + FilmsTable + ".Link, " + FilmsTable + ".ImageLink, " + FilmsTable + ".Name, " + CategoriesTable + ".Category, " + FilmsTable + ".Language, " + FilmsTable + ".Date, " + FilmsTable + ".Time, " + FilmsTable + ".Size, " + FilmsTable + ".isDoblaj, " + FilmsTable + ".isDrama, " + FilmsTable + ".isSorany, " + SubtitlesTable + ".Subtitle, " + QualitiesTable + ".Quality, " + FilmsTable + ".Rate, " + FilmsTable + ".Seen, " + FilmsTable + ".Description from (((" + FilmsTable + " join " + CategoriesTable + " on " + FilmsTable + ".CategoryID = " + CategoriesTable + ".ID) join " + QualitiesTable + " on " + FilmsTable + ".QualityID = " + QualitiesTable + ".ID) join " + SubtitlesTable + " on " + FilmsTable + ".SubtitleID = " + SubtitlesTable + ".ID)";
        /// <summary>
        /// Has no clause after the table name, so callers append theirs with a leading space.
        /// </summary>
        private static readonly string DramaCommand = "select " + DramasTable + ".ID, " + DramasTable + ".Name, " + DramasTable + ".ImageLink, " + DramasTable + ".Language, " + DramasTable + ".Date, " + DramasTable + ".Description from " + DramasTable;
        /// <summary>
        /// This string ends right after the closing parenthesis with no trailing space. Anything
        /// appended must start its own clause keyword, as the "where" in getDramaParts does.
        /// </summary>
        private static readonly string DramaPartsCommand = "SELECT " + DramaPartsTable + ".ID, " + DramaPartsTable + ".Number, " + DramaPartsTable + ".Link, " + DramasTable + ".ImageLink, " + DramasTable + ".Name, " + DramaPartsTable + ".Seen, " + DramaPartsTable + ".Download FROM (`" + DramaPartsTable + "` JOIN `" + DramasTable + "` ON " + DramaPartsTable + ".DramaID = " + DramasTable + ".ID)";
        /// <summary>
        /// These four end in "ID=" and take the numeric ID appended directly; ID 42 gives "...
        /// where ID=42". A ulong formats as digits only.
        /// </summary>
        private static readonly string AddFilmSeenCommand = "update " + FilmsTable + " set Seen=Seen+1 where ID=";
        private static readonly string AddDramaPartSeenCommand = "update " + DramaPartsTable + " set Seen=Seen+1 where ID=";
        private static readonly string AddFilmDownloadCommand = "update " + FilmsTable + " set Rate=Rate+1 where ID=";
        private static readonly string AddDramaPartDownloadCommand = "update " + DramaPartsTable + " set Download=Download+1 where ID=";

        /// <summary>
        /// Selects rows with isDoblaj=1 and isDrama=0, newest first.
        /// </summary>
        public static async Task<FilmWidget[]> getLatestDoblajFilms(MySqlConnection con, int pageIndex) {
            try {
                // Newest first, by PublishDate, which is not a selected column. A negative
                // pageIndex yields a negative offset, which MySQL rejects. The catch then turns
                // that into null.
                string command = MainCommand + " where " + FilmsTable + ".isDoblaj=1 and " + FilmsTable + ".isDrama=0 " + "order by " + string.Format("{0}.PublishDate desc limit {1}, {2}", FilmsTable, pageIndex * elementsNum, elementsNum);
                MySqlCommand res = new MySqlCommand(command, con);
                DataTable table = new DataTable();
                // Fill is synchronous, so Task.Run keeps the blocking read off the caller's
                // thread. The adapter opens and closes the connection itself if it is passed in
                // closed.
                await Task.Run(() => new MySqlDataAdapter(res).Fill(table));
                return FilmWidget.getFilmWidgets(table);
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }
        public static async Task<FilmWidget[]> getLatestSubtitledFilms(MySqlConnection con, int pageIndex) {
            try {
                // Same as getLatestDoblajFilms, except it selects isDoblaj=0.
                string command = MainCommand + " where " + FilmsTable + ".isDoblaj=0 and " + FilmsTable + ".isDrama=0 " + "order by " + string.Format("{0}.PublishDate desc limit {1}, {2}", FilmsTable, pageIndex * elementsNum, elementsNum);
                MySqlCommand res = new MySqlCommand(command, con);
                DataTable table = new DataTable();
                await Task.Run(() => new MySqlDataAdapter(res).Fill(table));
                return FilmWidget.getFilmWidgets(table);
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }
        public static async Task<DramaWidget[]> getLatestDramas(MySqlConnection con, int pageIndex) {
            try {
                // Lists every drama with the same paging and newest-first order; there is no
                // filter.
                string command = DramaCommand + " order by " + DramasTable + ".PublishDate desc " + string.Format("limit {0}, {1}", pageIndex * elementsNum, elementsNum);
                MySqlCommand res = new MySqlCommand(command, con);
                DataTable table = new DataTable();
                await Task.Run(() => new MySqlDataAdapter(res).Fill(table));
                return DramaWidget.getDramaWidgets(table);
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }
        public static async Task<DramaPartWidget[]> getDramaParts(MySqlConnection con, int pageIndex, ulong dramaID) {
            try {
                // The ulong dramaID is written straight into the SQL. Page 0 of drama 5 gives
                // "...) where DramaParts.DramaID=5 limit 0, 8". No order by is added, so rows come
                // in whatever order the server returns.
                string command = DramaPartsCommand + string.Format("where {0}.DramaID={1} ", DramaPartsTable, dramaID) + string.Format("limit {0}, {1}", pageIndex * elementsNum, elementsNum);
                MySqlCommand res = new MySqlCommand(command, con);
                DataTable table = new DataTable();
                await Task.Run(() => new MySqlDataAdapter(res).Fill(table));
                return DramaPartWidget.getDramaPartWidgets(table);
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }

        public static async Task<FilmWidget[]> searchDoblajFilms(MySqlConnection con, int pageIndex, string search) {
            try {
                // instr gives the 1-based position of the first match, or 0 when there is none.
                // The filter therefore keeps names containing the search text in any letter case.
                // The ordering puts earlier matches first, so for "ab" the name "Abc" (position 1)
                // comes before "Cab" (position 2). Equal positions have no set order.
                string command = MainCommand + " where instr(lower(" + FilmsTable + ".Name), lower(@search)) != 0 and " + FilmsTable + ".isDoblaj=1 and " + FilmsTable + ".isDrama=0 " + "order by instr(lower(" + FilmsTable + ".Name), lower(@search)) " + string.Format("limit {0}, {1}", pageIndex * elementsNum, elementsNum);
                MySqlCommand res = new MySqlCommand(command, con);
                // A null search becomes empty, and instr with an empty needle returns 1 for every
                // name, so every row of this subset matches.
                res.Parameters.AddWithValue("@search", search ?? "");
                DataTable table = new DataTable();
                await Task.Run(() => new MySqlDataAdapter(res).Fill(table));
                return FilmWidget.getFilmWidgets(table);
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }
        public static async Task<FilmWidget[]> searchSubtitledFilms(MySqlConnection con, int pageIndex, string search) {
            try {
                // Same matching and ranking as searchDoblajFilms, restricted to isDoblaj=0.
                string command = MainCommand + " where instr(lower(" + FilmsTable + ".Name), lower(@search)) != 0 and " + FilmsTable + ".isDoblaj=0 and " + FilmsTable + ".isDrama=0 " + "order by instr(lower(" + FilmsTable + ".Name), lower(@search)) " + string.Format("limit {0}, {1}", pageIndex * elementsNum, elementsNum);
                MySqlCommand res = new MySqlCommand(command, con);
                res.Parameters.AddWithValue("@search", search ?? "");
                DataTable table = new DataTable();
                await Task.Run(() => new MySqlDataAdapter(res).Fill(table));
                return FilmWidget.getFilmWidgets(table);
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }
        public static async Task<DramaWidget[]> searchDramas(MySqlConnection con, int pageIndex, string search) {
            try {
                // Same matching and ranking, applied to drama names with no flag filter.
                string command = DramaCommand + " where instr(lower(" + DramasTable + ".Name), lower(@search)) != 0 " + "order by instr(lower(" + DramasTable + ".Name), lower(@search)) " + string.Format("limit {0}, {1}", pageIndex * elementsNum, elementsNum);
                MySqlCommand res = new MySqlCommand(command, con);
                res.Parameters.AddWithValue("@search", search ?? "");
                DataTable table = new DataTable();
                await Task.Run(() => new MySqlDataAdapter(res).Fill(table));
                return DramaWidget.getDramaWidgets(table);
            }
            catch (Exception ex) {
                _Err(ex);
                return null;
            }
        }

        public static async Task AddFilmSeen(MySqlConnection con, ulong ID) {
            // Adds one to Seen. An ID with no row changes nothing and raises no error. A closed
            // connection or SQL error throws to the caller.
            MySqlCommand res = new MySqlCommand(AddFilmSeenCommand + ID, con);
            await res.ExecuteNonQueryAsync();
        }
        public static async Task AddDramaPartSeen(MySqlConnection con, ulong ID) {
            MySqlCommand res = new MySqlCommand(AddDramaPartSeenCommand + ID, con);
            await res.ExecuteNonQueryAsync();
        }
        public static async Task AddFilmDownload(MySqlConnection con, ulong ID) {
            // The film counter this bumps is the Rate column.
            MySqlCommand res = new MySqlCommand(AddFilmDownloadCommand + ID, con);
            await res.ExecuteNonQueryAsync();
        }
        public static async Task AddDramaPartDownload(MySqlConnection con, ulong ID) {
            // Adds one to the drama part's Download column. As with the other counters, any
            // failure propagates.
            MySqlCommand res = new MySqlCommand(AddDramaPartDownloadCommand + ID, con);
            await res.ExecuteNonQueryAsync();
        }
    }
}
