/*
 * Holds scan results in three in-memory tables: Files keyed by input_file, Manifests keyed by id,
 * and map, where each row pairs one file with one manifest. The constructor adds the tables first
 * and then two named relations from those keys to map's columns. Because the relations create
 * foreign-key constraints, Files and Manifests rows must exist before any map row that names them.
 * The nested row classes give typed access to the fields, and mapRow finds its parent rows through
 * the relation names, so those names must match the ones given here.
 */
using System;
using System.Data;

namespace SoltaDor
{
    /// <summary>
    /// Typed DataSet filled by ManifestHelper: the scanned Files, the side-by-side Manifests they
    /// need, and a map row for each file and manifest pair.
    /// </summary>
    public class Manifest : DataSet
    {
        private readonly FilesDataTable tableFiles;
        private readonly ManifestsDataTable tableManifests;
        private readonly mapDataTable tablemap;

        public Manifest()
        {
            DataSetName = "Manifest";
            tableFiles = new FilesDataTable();
            tableManifests = new ManifestsDataTable();
            tablemap = new mapDataTable();
            // The tables must belong to this DataSet before the relations below can join their
            // columns; Relations.Add throws otherwise.
            Tables.Add(tableFiles);
            Tables.Add(tableManifests);
            Tables.Add(tablemap);
            // Relations.Add keeps constraints on by default and adds a foreign key on
            // map.input_file. A map row naming a file that is not in Files throws
            // InvalidConstraintException, and deleting a Files row also removes its map rows under
            // the default Cascade rule.
            Relations.Add("FK_Files_map", tableFiles.input_fileColumn, tablemap.input_fileColumn);
            Relations.Add("FK_Manifests_map", tableManifests.idColumn, tablemap.idColumn);
        }

        public FilesDataTable Files
        {
            get { return tableFiles; }
        }

        public ManifestsDataTable Manifests
        {
            get { return tableManifests; }
        }

        public mapDataTable map
        {
            get { return tablemap; }
        }

        public class FilesDataTable : TypedTableBase<FilesRow>
        {
            internal FilesDataTable() : base()
            {
                TableName = "Files";
                input_fileColumn = Columns.Add("input_file", typeof(string));
                Columns.Add("message", typeof(string));
                Columns.Add("IsCOM", typeof(bool));
                Columns.Add("HasManifest", typeof(bool));
                Columns.Add("ManifestConflict", typeof(bool));
                // The primary key makes input_file unique and not null. Adding a second row with
                // the same path throws ConstraintException, and a null path throws
                // NoNullAllowedException.
                PrimaryKey = new DataColumn[] { input_fileColumn };
            }

            internal DataColumn input_fileColumn { get; private set; }

            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// Values go in column order. Rows.Add builds the row through NewRowFromBuilder below,
            /// which is why the cast to FilesRow holds. A null message is stored as DBNull, and
            /// reading message back then throws.
            /// </summary>
            public FilesRow AddFilesRow(string input_file, string message, bool IsCOM, bool HasManifest, bool ManifestConflict)
            {
                return (FilesRow)Rows.Add(input_file, message, IsCOM, HasManifest, ManifestConflict);
            }

            /// <summary>
            /// Every row this table creates, through Rows.Add or NewRow, is a FilesRow; GetRowType
            /// below reports the same type.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new FilesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(FilesRow);
            }
        }

        public class ManifestsDataTable : TypedTableBase<ManifestsRow>
        {
            internal ManifestsDataTable() : base()
            {
                TableName = "Manifests";
                idColumn = Columns.Add("id", typeof(string));
                Columns.Add("name", typeof(string));
                Columns.Add("version", typeof(string));
                Columns.Add("manifest_file", typeof(string));
                Columns.Add("dll_dir", typeof(string));
                // The same rule as Files applies here: a repeated id throws ConstraintException.
                PrimaryKey = new DataColumn[] { idColumn };
            }

            internal DataColumn idColumn { get; private set; }

            public int Count
            {
                get { return Rows.Count; }
            }

            public ManifestsRow AddManifestsRow(string id, string name, string version, string manifest_file, string dll_dir)
            {
                return (ManifestsRow)Rows.Add(id, name, version, manifest_file, dll_dir);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ManifestsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ManifestsRow);
            }
        }

        public class mapDataTable : TypedTableBase<mapRow>
        {
            internal mapDataTable() : base()
            {
                TableName = "map";
                // map has no primary key, so the same file and manifest pair can be added more
                // than once. Its two columns serve only as the children of the two relations.
                input_fileColumn = Columns.Add("input_file", typeof(string));
                idColumn = Columns.Add("id", typeof(string));
            }

            internal DataColumn input_fileColumn { get; private set; }
            internal DataColumn idColumn { get; private set; }

            /// <summary>
            /// Copies only the two keys out of the parent rows. Those rows must already be in Files
            /// and Manifests, or the foreign keys reject the new row. A null parent throws
            /// NullReferenceException before anything is added.
            /// </summary>
            public mapRow AddmapRow(FilesRow parentFilesRow, ManifestsRow parentManifestsRow)
            {
                return (mapRow)Rows.Add(parentFilesRow.input_file, parentManifestsRow.id);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new mapRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(mapRow);
            }
        }

        public class FilesRow : DataRow
        {
            internal FilesRow(DataRowBuilder rb) : base(rb)
            {
            }

            public string input_file
            {
                get { return (string)this["input_file"]; }
            }

            /// <summary>
            /// Like every getter in these row classes, this casts the stored value. A field holding
            /// DBNull therefore throws InvalidCastException instead of giving null.
            /// </summary>
            public string message
            {
                get { return (string)this["message"]; }
                set { this["message"] = value; }
            }

            public bool IsCOM
            {
                get { return (bool)this["IsCOM"]; }
                set { this["IsCOM"] = value; }
            }

            public bool HasManifest
            {
                get { return (bool)this["HasManifest"]; }
                set { this["HasManifest"] = value; }
            }

            public bool ManifestConflict
            {
                get { return (bool)this["ManifestConflict"]; }
                set { this["ManifestConflict"] = value; }
            }
        }

        public class ManifestsRow : DataRow
        {
            internal ManifestsRow(DataRowBuilder rb) : base(rb)
            {
            }

            /// <summary>
            /// These properties have no setters, so the five values are fixed by the arguments
            /// passed to AddManifestsRow.
            /// </summary>
            public string id
            {
                get { return (string)this["id"]; }
            }

            public string name
            {
                get { return (string)this["name"]; }
            }

            public string version
            {
                get { return (string)this["version"]; }
            }

            public string manifest_file
            {
                get { return (string)this["manifest_file"]; }
            }

            public string dll_dir
            {
                get { return (string)this["dll_dir"]; }
            }
        }

        public class mapRow : DataRow
        {
            internal mapRow(DataRowBuilder rb) : base(rb)
            {
            }

            /// <summary>
            /// Looks the relation up by the name given in the Manifest constructor. While the
            /// foreign key is enforced, every map row has its parent, so this gives null only if
            /// constraints were turned off.
            /// </summary>
            public FilesRow FilesRow
            {
                get { return (FilesRow)GetParentRow(Table.ParentRelations["FK_Files_map"]); }
            }

            public ManifestsRow ManifestsRow
            {
                get { return (ManifestsRow)GetParentRow(Table.ParentRelations["FK_Manifests_map"]); }
            }
        }
    }
}
