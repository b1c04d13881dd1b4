/*
 * Persists one row per slide in a local SQLite table keyed by file path and slide index. The
 * constructor creates the folder and the table, so every later call can assume the schema exists.
 * Each method opens its own connection and disposes it when done. ReplaceFile swaps all of a
 * file's rows at once, GetFileHash reports the hash stored for a file, and ReadAll returns every
 * row for in-memory searching.
 */
using Microsoft.Data.Sqlite;

namespace ValdeVo.Rag;

public sealed class TemplateRepository
{
    private readonly string _connectionString;
    public TemplateRepository(string databasePath)
    {
        // The folder must exist before the first open, and that open creates the database file if
        // it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        Initialize();
    }
    public string? GetFileHash(string path)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Returns null when the file has no rows, because ExecuteScalar then yields null; LIMIT 1
        // reads a single row's hash.
        command.CommandText = "SELECT file_hash FROM indexed_slides WHERE file_path=$path LIMIT 1";
        command.Parameters.AddWithValue("$path", path);
        return command.ExecuteScalar() as string;
    }
    public void ReplaceFile(string path, IReadOnlyList<IndexedSlide> slides)
    {
        using var connection = Open();
        // The delete and the inserts share one transaction: if any insert throws, for example on a
        // repeated slide index hitting the primary key, disposal without Commit rolls everything
        // back and the old rows stay.
        using var transaction = connection.BeginTransaction();
        // Rows are removed by the path argument, while the inserts use each slide's own FilePath.
        using var delete = connection.CreateCommand(); delete.Transaction = transaction; delete.CommandText = "DELETE FROM indexed_slides WHERE file_path=$path"; delete.Parameters.AddWithValue("$path", path); delete.ExecuteNonQuery();
        foreach (var slide in slides)
        {
            using var insert = connection.CreateCommand(); insert.Transaction = transaction; insert.CommandText = "INSERT INTO indexed_slides\n(file_path, slide_index, file_hash, modified_utc, category, title, text,\n paragraph_count, text_shape_count, image_count, table_count)\nVALUES ($path,$index,$hash,$modified,$category,$title,$text,$paragraphs,$textShapes,$images,$tables)";
            // The modified time is stored as a round-trip "O" string so ReadAll can parse it back
            // with its DateTimeKind intact.
            insert.Parameters.AddWithValue("$path", slide.FilePath); insert.Parameters.AddWithValue("$index", slide.SlideIndex); insert.Parameters.AddWithValue("$hash", slide.FileHash); insert.Parameters.AddWithValue("$modified", slide.FileModifiedUtc.ToString("O")); insert.Parameters.AddWithValue("$category", slide.Category); insert.Parameters.AddWithValue("$title", slide.Title); insert.Parameters.AddWithValue("$text", slide.Text); insert.Parameters.AddWithValue("$paragraphs", slide.ParagraphCount); insert.Parameters.AddWithValue("$textShapes", slide.TextShapeCount); insert.Parameters.AddWithValue("$images", slide.ImageCount); insert.Parameters.AddWithValue("$tables", slide.TableCount); insert.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    public IReadOnlyList<IndexedSlide> ReadAll()
    {
        var slides = new List<IndexedSlide>();
        using var connection = Open(); using var command = connection.CreateCommand();
        // There is no ORDER BY, so row order is whatever SQLite returns.
        command.CommandText = "SELECT file_path,slide_index,file_hash,modified_utc,category,title,text,paragraph_count,text_shape_count,image_count,table_count FROM indexed_slides";
        using var reader = command.ExecuteReader();
        while (reader.Read()) slides.Add(new IndexedSlide(reader.GetString(0), reader.GetInt32(1), reader.GetString(2), DateTime.Parse(reader.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9), reader.GetInt32(10)));
        return slides;
    }
    public void DeleteAll()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM indexed_slides";
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// The caller owns the opened connection and must dispose it.
    /// </summary>
    private SqliteConnection Open() { var connection = new SqliteConnection(_connectionString); connection.Open(); return connection; }
    private void Initialize()
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS indexed_slides (\n  file_path TEXT NOT NULL, slide_index INTEGER NOT NULL, file_hash TEXT NOT NULL,\n  modified_utc TEXT NOT NULL, category TEXT NOT NULL, title TEXT NOT NULL, text TEXT NOT NULL,\n  paragraph_count INTEGER NOT NULL, text_shape_count INTEGER NOT NULL,\n  image_count INTEGER NOT NULL, table_count INTEGER NOT NULL,\n  PRIMARY KEY(file_path, slide_index));\nCREATE INDEX IF NOT EXISTS idx_indexed_slides_category ON indexed_slides(category);";
        command.ExecuteNonQuery();
    }
}
