/*
 * Reads a database model from an XML file and writes PHP source for it: an entity class under
 * model/ and a data-access (DAO) class under data/ for each table, plus shared base files copied
 * from embedded resources. Execute drives the run in a fixed order: it loads the document, derives
 * the model name and database type, checks relation names for collisions, copies the base files,
 * then writes the entity and DAO files table by table, raising GenerationStepDone after each. The
 * generators share the loaded document, model name, database type and output directory held in
 * fields. They emit code through a TextWriter and pass the indentation string between them by ref.
 * Most lookups are XPath queries over TABLE, COLUMN and RELATION elements; a relation names its
 * tables by SrcTable and DestTable ids and its columns through its FKFields text. Main builds the
 * generator through InstanceFactory, sets the schema path from the first argument and hands the
 * generator to a form.
 */
using System;
using System.Windows.Forms; 
using System.IO;
using System.Xml;
using System.Collections;
using System.Text;
using System.Reflection;

using Setup;

namespace DBDPlugin_ModelGenerator
{
	public class ModelGenerator : InstanceFactoryAware
	{
		/// <summary>
		/// Path of the XML model file; Main sets it from the first command-line argument and
		/// Execute loads it.
		/// </summary>
		private string file;
		/// <summary>
		/// Lowercased ModelName attribute of the global settings. It prefixes generated file names,
		/// base class names and require_once paths, and replaces the ?MODEL? token in copied
		/// resources.
		/// </summary>
		private string modelName;
		/// <summary>
		/// Holds exactly "MySQL" or "ODBC" as read from the schema. Most uses lowercase it for file
		/// and class names, and the generators compare it to choose between mysql_ and odbc_ calls
		/// in the emitted PHP.
		/// </summary>
		private string dbType;
		/// <summary>
		/// Before Execute this is the directory the user chose. Execute replaces it with that
		/// directory's full path plus "/" plus the model name, and all output goes under the
		/// result.
		/// </summary>
		private string outputDir;
		/// <summary>
		/// The loaded model, shared by every generator method; it is set only once Execute has
		/// loaded the file.
		/// </summary>
		private XmlDocument xmlSchema;

		/// <summary>
		/// Raised once before generation and once after each entity file and each DAO file, always
		/// with the same event-args object.
		/// </summary>
		internal event ModelGenerationEventHandler GenerationStepDone;
		/// <summary>
		/// The single args object passed to every raise; OnGenerationStepDone increments its count
		/// after each one.
		/// </summary>
		private ModelGenerationEventArgs generationStepDoneArgs;

		private const string DBTYPE_MYSQL = "MySQL";
		private const string DBTYPE_ODBC = "ODBC";

		private InstanceFactory instanceFactory;

		/// <summary>
		/// When false, existing entity files and an existing model base file are kept. DAO files
		/// and the other base files are written either way.
		/// </summary>
		private bool force = false;

		public string OutputDir {
			get {return this.outputDir;}
			set {this.outputDir = value;}
		}

		/// <summary>
		/// A value set here is replaced when Execute reads DatabaseType from the schema.
		/// </summary>
		public string DatabaseProduct {
			get {return this.dbType;}
			set {this.dbType = value;}
		}

		public bool Force {
			get {return this.force;}
			set {this.force = value;}
		}

		public ModelGenerator()
		{
		}

		/// <summary>
		/// Runs one full generation. Names must be read before paths are built, collisions are all
		/// checked before any file is written, and base files are copied before the per-table
		/// files. Because outputDir is rewritten here, a second call on the same instance nests
		/// another model-name folder inside the first. With 3 tables the step total is 6, and
		/// listeners see counts 0 through 6.
		/// </summary>
		public void Execute()
		{
			this.xmlSchema = new XmlDocument ();
			this.xmlSchema.Load (this.file);
			
			this.modelName = this.ModelName (this.xmlSchema);
			this.dbType = this.DbType (this.xmlSchema);
			// Turns a relative OutputDir into a full path; for example "out" with model "shop"
			// gives "<current dir>/out/shop".
			this.outputDir = new DirectoryInfo (outputDir).FullName + "/" + this.modelName;

			XmlNodeList xtables = this.xmlSchema.SelectNodes ("/DBMODEL/METADATA/TABLES/TABLE");
			// Created with 0 and twice the table count: one step for each entity file and one for
			// each DAO file.
			this.generationStepDoneArgs = new ModelGenerationEventArgs (0, xtables.Count * 2);
			// Reports the starting state, count 0, before any file work.
			this.OnGenerationStepDone ();

			// Every table is checked first, so a collision throws before any output file exists.
			foreach (XmlElement xtable in xtables)
				CheckDuplicateRelationNames (xtable);

			this.CopyBaseFiles ();

			// Each table's entity file is written before its DAO file, and progress is reported
			// after each of the two.
			foreach (XmlElement xtable in xtables)
			{
				this.GenerateEntity (xtable);
				this.OnGenerationStepDone ();
				
				this.GenerateDao (xtable);
				this.OnGenerationStepDone ();
			}
		}

		/// <summary>
		/// Writes the datasource, data, cal, model and persistent base files. Each output name gets
		/// the model name as a prefix.
		/// </summary>
		private void CopyBaseFiles ()
		{
			this.CopyDatasource ();
			this.CopyData ();
			this.CopyModel ();
			this.CopyPersistent ();
		}

		private void CopyModel ()
		{
			// This is the only base file that honours Force; the other resources pass true and are
			// always overwritten.
			this.CopyResource ("model", "model.php", this.force);
		}

		private void CopyPersistent ()
		{
			this.CopyResource ("model", "persistent.php");
		}

		private void CopyDatasource ()
		{
			// The resource name depends on the database type; for example "MySQL" selects
			// data/datasource_mysql.php.
			this.CopyResource ("data", "datasource_" + this.dbType.ToLower () + ".php");
		}

		private void CopyData ()
		{
			this.CopyResource ("data", "data_" + this.dbType.ToLower () + ".php");
			this.CopyResource ("data", "cal.php");
		}

		private void CopyResource (string path, string resource)
		{
			this.CopyResource (path, resource, true);
		}

		/// <summary>
		/// Puts each table name in single quotes and joins them with ", ", so tables Order and Item
		/// give 'Order', 'Item'. The result fills the ?TABLES? token and is empty when the model
		/// has no tables.
		/// </summary>
		private string TableNamesCommaDelimited ()
		{
			XmlNodeList xtables = this.xmlSchema.SelectNodes ("/DBMODEL/METADATA/TABLES/TABLE");
			StringBuilder buffer = new StringBuilder ();

			foreach (XmlElement xtable in xtables)
			{
				if (buffer.Length > 0)
					buffer.Append (", ");
				
				buffer.Append ('\'').Append (this.TableName (xtable)).Append ('\'');
			}

			return buffer.ToString();
		}

		/// <summary>
		/// Writes one embedded resource into the output tree as
		/// &lt;outputDir&gt;/&lt;path&gt;/&lt;model&gt;_&lt;resource&gt;, after replacing the
		/// ?MODEL?, ?DBTYPE? and ?TABLES? tokens. For model "shop", MySQL and resource
		/// data/cal.php, the file is .../data/shop_cal.php and the resource name is
		/// &lt;assembly&gt;.data.cal.php. An existing file is kept only when force is false.
		/// </summary>
		private void CopyResource (string path, string resource, bool force)
		{
			string dir = this.outputDir + '/' + path;
			string filename = dir + '/' + this.modelName + '_' + resource;
			FileInfo file = new FileInfo (filename);

			if (file.Exists && !force)
				return;

			// CreateDirectory does nothing when the folder already exists, so repeated copies into
			// data/ need no separate check.
			Directory.CreateDirectory (dir);

			TextWriter outf = new StreamWriter (filename);

			try
			{
				string content = this.ResourceAsString (path + '/' + resource);

				// Each Replace call replaces every occurrence of its token in the whole text.
				content = content.Replace ("?MODEL?", this.modelName);
				content = content.Replace ("?DBTYPE?", this.dbType.ToLower ());

                content = content.Replace ("?TABLES?", this.TableNamesCommaDelimited ());

				outf.Write (content);
				outf.Flush ();
			}
			finally
			{
				outf.Close ();
			}
		}

		/// <summary>
		/// Reads a manifest resource to the end as text and closes both the reader and the stream,
		/// even when reading throws.
		/// </summary>
		private string ResourceAsString (string resource)
		{
			Stream stream = this.ResourceStream (resource);

			try
			{
				StreamReader reader = new StreamReader (stream);
				
				try
				{
					return reader.ReadToEnd ();
				}
				finally
				{
					reader.Close ();
				}
			}
			finally
			{
				stream.Close ();
			}
		}

		private Stream ResourceStream (string resource)
		{
			return this.GetType ().Assembly.GetManifestResourceStream (this.ResourcePath (resource));
		}

		/// <summary>
		/// Manifest resource names use dots, so "model/persistent.php" becomes "&lt;assembly
		/// name&gt;.model.persistent.php".
		/// </summary>
		private string ResourcePath (string resource)
		{
			return this.GetType().Assembly.GetName().Name + '.' + resource.Replace ('/', '.');
		}

		/// <summary>
		/// Lowercased, so a model named "Shop" appears as "shop" in every file and class name.
		/// </summary>
		private string ModelName (XmlDocument xmlSchema)
		{
			XmlElement globalSettings = (XmlElement) xmlSchema.SelectSingleNode ("/DBMODEL/SETTINGS/GLOBALSETTINGS");
			
			return globalSettings.GetAttribute ("ModelName").ToLower ();
		}

		/// <summary>
		/// Accepts only the exact, case-sensitive values "MySQL" and "ODBC". Any other value
		/// throws, including the empty string GetAttribute returns when the attribute is absent.
		/// </summary>
		private string DbType (XmlDocument xmlSchema)
		{
			XmlElement globalSettings = (XmlElement) xmlSchema.SelectSingleNode ("/DBMODEL/SETTINGS/GLOBALSETTINGS");
			string dbtype = globalSettings.GetAttribute ("DatabaseType");

			switch (dbtype)
			{
				case DBTYPE_MYSQL:
				case DBTYPE_ODBC:
					break;

				default:
					throw new Exception ("Unexpected dbtype: " + dbtype);
			}

			return dbtype;
		}

		/// <summary>
		/// Checks the relations ending at the table and the relations starting from it as two
		/// separate lists; either check can throw.
		/// </summary>
		private void CheckDuplicateRelationNames (XmlElement xmlTable)
		{
			this.CheckDuplicateRelationNames (xmlTable, this.RelationsEndOfTable (xmlTable));
			this.CheckDuplicateRelationNames (xmlTable, this.RelationsStartOfTable (xmlTable));
		}
		
		/// <summary>
		/// Keys each relation by its lowercased name followed by its destination table id, so two
		/// relations with the same name into the same table collide. All collisions in the list are
		/// gathered first, each shown against the first relation that used the key, and then one
		/// exception reports them all.
		/// </summary>
		private void CheckDuplicateRelationNames (XmlElement xmlTable, XmlNodeList xmlRelations)
		{
			Hashtable check = new Hashtable ();
			
			string problems = String.Empty;
			
			foreach (XmlElement xmlRelation in xmlRelations)
			{
				string relationUniqueName = this.RelationName (xmlRelation) + this.DestTableId (xmlRelation);

				if (check.Contains (relationUniqueName))
				{
					problems = problems + "\n\n" + this.RelationString (xmlRelation) + "  collides with " + this.RelationString ((XmlElement) check[relationUniqueName]) + '\n';
				}
				else
					check[relationUniqueName] = xmlRelation;
			}

			if (problems.Length > 0)
				throw new Exception ("Colliding relation names, " + problems);
		}

		/// <summary>
		/// Formats a relation for error messages, for example "owner: Person =&gt; Car" in double
		/// quotes.
		/// </summary>
		private string RelationString (XmlElement xmlRelation)
		{
			return '"' + this.RelationName (xmlRelation) + ": " + this.TableName (this.SourceTable (xmlRelation)) + " => " + this.TableName (this.DestTable (xmlRelation)) + '"';
		}

		/// <summary>
		/// Writes model/&lt;entity&gt;.php and skips it when the file exists and Force is off. The
		/// class extends the generalizing table's entity when there is one, otherwise
		/// &lt;model&gt;_persistent. It gets a constructor and delegating accessors.
		/// </summary>
		private void GenerateEntity (XmlElement xmlTable)
		{
			string entityName = this.EntityName (xmlTable);
			FileInfo file = new FileInfo (this.outputDir + "/model/" + entityName + ".php");

			if (file.Exists && !this.force)
				return;

			if (!file.Directory.Exists) file.Directory.Create ();

			TextWriter outf = new StreamWriter (file.FullName);
			string tabs = String.Empty;
			
			try
			{
				outf.WriteLine ("<?php");

				// The tabs string is increased and decreased in pairs; DecreaseTabs on an empty
				// string throws.
				this.IncreaseTabs (ref tabs);
				
				XmlElement xmlGeneralizingTable = this.GeneralizingTable (xmlTable);

				// A subtype requires its parent's entity file; a root requires the persistent base
				// class that CopyPersistent wrote as <model>_persistent.php.
				if (xmlGeneralizingTable != null)
					outf.WriteLine (tabs + "require_once ('" + this.modelName + "/model/" + this.EntityName (xmlGeneralizingTable) + ".php');");
				else
					outf.WriteLine (tabs + "require_once ('" + this.modelName + "/model/" + this.modelName + "_persistent.php');");

				outf.WriteLine (tabs);
				outf.Write (tabs);

				outf.WriteLine ("class " + entityName + " extends " + (xmlGeneralizingTable != null ? this.EntityName (xmlGeneralizingTable) : this.modelName + "_persistent"));

				outf.Write (tabs);
				outf.WriteLine ("{");
				
				this.IncreaseTabs (ref tabs);
				
				this.GenerateConstructor (xmlTable, outf, ref tabs);

				this.GenerateFields (xmlTable, outf, ref tabs);
				
				this.DecreaseTabs (ref tabs);
				
				outf.Write (tabs);
				outf.WriteLine ("}");

				this.DecreaseTabs (ref tabs);

				outf.WriteLine ("?>");
			
				outf.Flush ();
			}
			finally
			{
				outf.Close ();
			}
		}

		/// <summary>
		/// Emits keyarray_from_query, which builds a key array from a fetched row using the
		/// primary-key column names. Date and time keys first pass through the datasource's result_
		/// adapter. For keys ID and DAY (a date) it returns array ('ID' =&gt; $array ['ID'], 'DAY'
		/// =&gt; $this-&gt;datasource-&gt;result_date ($array ['DAY'])).
		/// </summary>
		private void GenerateDaoKeyarrayFromQuery (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			outf.WriteLine (tabs + "function & keyarray_from_query (& $array)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			outf.Write (tabs + "return array (");

			XmlNodeList xprimaryKeyColumns = this.PrimaryKeyColumns (xmlTable);

			int index = 0;

			foreach (XmlElement xcolumn in xprimaryKeyColumns)
			{
				string columnName = this.ColumnName (xcolumn);
				string keyValue = "$array ['" + columnName + "']";
				string columnType = this.ColumnType (xcolumn);
				
                if (columnType == "date" || columnType == "time")
					keyValue = "$this->datasource->" + this.DbResultAdapterMethodName (xcolumn) + " (" + keyValue + ")";

				// The first pair has no leading comma; index counts the pairs already written.
				outf.Write ((index++ == 0 ? string.Empty : ", ") + "'" + columnName + "' => " + keyValue);
			}

			outf.WriteLine (");");

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);
		}

		/// <summary>
		/// Emits the DAO constructor. A root DAO calls the model's base data class with its own
		/// entity name, and a subtype DAO calls its parent DAO's constructor. Relation helpers and
		/// key fields are set up only when the key array is non-empty after that call.
		/// </summary>
		private void GenerateDaoConstructor (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			outf.WriteLine (tabs + "function " + this.DaoName (xmlTable) + "(& $datasource, & $persistent, & $keyarray)");
			outf.WriteLine (tabs + "{");

			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);

			this.IncreaseTabs (ref tabs);
			
			if (xgeneralizingTable == null)
				outf.WriteLine (tabs + "$this->" + this.modelName + "_data_" + this.dbType.ToLower () + " ($datasource, '" + this.EntityName (xmlTable) + "', $persistent, $keyarray);");
			else
				outf.WriteLine (tabs + "$this->" + this.DaoName (xgeneralizingTable) + " ($datasource, $persistent, $keyarray);");

			outf.WriteLine (tabs + "//il $keyarray potrebbe essere cambiato per l'autoincrement");
			// The emitted code re-reads the key array from the object after the base constructor
			// has run, so the setup below uses whatever that constructor left there.
			outf.WriteLine (tabs + "$keyarray = & $this->keyarray;");
			outf.WriteLine (tabs);
			
			outf.WriteLine (tabs + "if ($keyarray)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			this.GenerateDaoRelationsStartInit (xmlTable, outf, ref tabs);
			this.GenerateDaoFieldInitFromKeyArray (xmlTable, outf, ref tabs);

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);
		}

		/// <summary>
		/// Declares one var for each non-generalization relation starting at this table, and adds a
		/// blank line only if at least one was written.
		/// </summary>
		private void GenerateDaoRelationsStartDeclaration (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xrelationsStart = this.RelationsStartOfTable (xmlTable);

			bool some = false;

			foreach (XmlElement xrelation in xrelationsStart)
			{
				if (!this.IsGeneralization (xrelation))
				{
					some = true;
					outf.WriteLine (tabs + "var $" + this.RelationVariableName (xrelation) + ";");
				}
			}

			if (some)
				outf.WriteLine (tabs);
		}

		/// <summary>
		/// Emits one helper class for each non-generalization relation starting at this table.
		/// GenerateDao calls this after the DAO class's closing brace, so these classes sit beside
		/// the DAO class in the same file.
		/// </summary>
		private void GenerateDaoRelationsStartDefinition (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xrelationsStart = this.RelationsStartOfTable (xmlTable);

			foreach (XmlElement xrelation in xrelationsStart)
			{
				if (!this.IsGeneralization (xrelation))
				{
					string relationVariableName = this.RelationVariableName (xrelation);

					outf.WriteLine (tabs);
					// Each helper class extends the model's relation base for the database type,
					// for example shop_relation_mysql.
					outf.WriteLine (tabs + "class " + relationVariableName + " extends " + this.modelName + "_relation_" + this.dbType.ToLower ());
					outf.WriteLine (tabs + "{");

					this.IncreaseTabs (ref tabs);

					this.GenerateDaoRelationsStartConstructor (xrelation, outf, ref tabs);
					this.GenerateDaoRelationsStartFindMethod (xrelation, outf, ref tabs);

					this.DecreaseTabs (ref tabs);

					outf.WriteLine (tabs + "}");
				}
			}
		}

		/// <summary>
		/// Emits the helper constructor. It passes the relation's unique name, the parent DAO, a
		/// kind constant and an owner flag to the base relation constructor.
		/// </summary>
		private void GenerateDaoRelationsStartConstructor (XmlElement xmlRelation, TextWriter outf, ref string tabs)
		{
			string relationVariableName = this.RelationVariableName (xmlRelation);

			outf.WriteLine (tabs);
			outf.WriteLine (tabs + "function " + relationVariableName +" (& $parent)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			string owner = "false";
			string kind = String.Empty;

			// The four listed kinds set owner to true. Any other kind keeps owner false and kind
			// empty, so the constant becomes just the model name and an underscore.
			switch (this.RelationKindOfRelation (xmlRelation))
			{
				case RelationKind.OneToManyIdentifying:
					owner = "true";
					kind = "RT_1N_ID";
					break;
					
				case RelationKind.OneToManyNonIdentifying:
					owner = "true";
					kind = "RT_1N_NONID";
					break;
					
				case RelationKind.OneToOneIdentifying:
					owner = "true";
					kind = "RT_11_ID";
					break;
					
				case RelationKind.OneToOneNonIdentifying:
					owner = "true";
					kind = "RT_11_NONID";
					break;
			}

			// For example, model shop with a one-to-many identifying relation gives shop_RT_1N_ID.
			kind = this.modelName + '_' + kind;

			string relationUniqueName = this.RelationUniqueName (xmlRelation);

			outf.WriteLine (tabs + "$this->" + this.modelName + "_relation_" + this.dbType.ToLower () + " ('" + relationUniqueName + "', $parent, " + kind + ", " + owner + ");");
			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// Emits find_children. Its query selects the destination table's key columns for rows
		/// whose foreign-key columns equal the parent's key values, and sorts by the destination
		/// key columns that are not part of the foreign key.
		/// </summary>
		private void GenerateDaoRelationsStartFindMethod (XmlElement xmlRelation, TextWriter outf, ref string tabs)
		{
			outf.WriteLine (tabs);
			outf.WriteLine (tabs + "function & find_children ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			// The query is a single-quoted PHP string; each value is spliced in by closing the
			// string with '. and reopening it with .'.
			outf.Write (tabs + "$query = 'select ");

			XmlElement xdestTable = this.DestTable (xmlRelation);
			string destTableName = this.TableName (xdestTable);
			XmlNodeList xdestPrimaryKeyColumns = this.PrimaryKeyColumns (xdestTable);
			string separator = String.Empty;

			foreach (XmlElement xdestPrimaryKeyColumn in xdestPrimaryKeyColumns)
			{
				string columnName = this.ColumnName (xdestPrimaryKeyColumn);
				outf.Write (separator + columnName);
				separator = ", ";
			}

			outf.WriteLine (" from " + destTableName);
			this.IncreaseTabs (ref tabs);

			outf.WriteLine (tabs + "WHERE");

			string relationName = this.RelationName (xmlRelation);
			XmlElement xsrcTable = this.SourceTable (xmlRelation);

			XmlNodeList xsrcPrimaryKeyColumns = this.PrimaryKeyColumns (xsrcTable);
			separator = String.Empty;

			// Each source key column is mapped through FKFields to its destination column; a key
			// column missing from the mapping throws.
			foreach (XmlElement xsrcPrimaryKeyColumn in xsrcPrimaryKeyColumns)
			{
				XmlElement xrelationDestColumn = this.ForeignKeyCorrespondingDestColumn (xmlRelation, xsrcPrimaryKeyColumn);
				string paramAdapterMethodName = this.DbParamAdapterMethodName (xrelationDestColumn);

				// For example, source key ID mapped to destination PERSON_ID (integer) writes
				// PERSON_ID = '.$this->parent->datasource->param_integer ($this->parent->keyarray
				// ['ID']).'
				outf.WriteLine (tabs + separator + this.ColumnName (xrelationDestColumn) + " = '.$this->parent->datasource->" + paramAdapterMethodName + " ($this->parent->keyarray ['" + this.ColumnName (xsrcPrimaryKeyColumn) + "']).'");
				separator = "AND ";
			}

			// ORDER BY comes with the first sorted column: with none, there is no clause.
			separator = tabs + "ORDER BY ";

			// The lookup throws for a key column that is not in the foreign key, so only those
			// columns reach the catch and get sorted.
			foreach (XmlElement xdestPrimaryKeyColumn in xdestPrimaryKeyColumns)
			{
				try
				{
					this.ForeignKeyCorrespondingStartColumn (xmlRelation, xdestPrimaryKeyColumn);
				}
				catch
				{
					string columnName = this.ColumnName (xdestPrimaryKeyColumn);
					outf.Write (separator + columnName + " ASC");
					separator = ", ";
				}
			}

			outf.WriteLine ();
			
			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "';");

			// The rows come back as data for the destination entity, and the query is traced
			// against the parent DAO.
			outf.WriteLine (tabs + "$data_collection = & $this->parent->datasource->query_unwrapped_data ('" + this.EntityName (xdestTable) + "', $query);");
			outf.WriteLine (tabs + "$this->parent->datasource->trace ($this->parent, $query);");
			outf.WriteLine (tabs + "return $data_collection;");
			
			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// Emits the lines that create each relation helper with the DAO as its parent; they run
		/// inside the constructor's non-empty key-array branch.
		/// </summary>
		private void GenerateDaoRelationsStartInit (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xrelationsStart = this.RelationsStartOfTable (xmlTable);
			
			foreach (XmlElement xrelation in xrelationsStart)
			{
				if (!this.IsGeneralization (xrelation))
				{
					string relationVariableName = this.RelationVariableName (xrelation);
					outf.WriteLine (tabs + "$this->" + relationVariableName + " = & new " + relationVariableName + " ($this);");
				}
			}			
		}

		/// <summary>
		/// Emits create_persistent. It first fetches the related persistent for each key column
		/// that takes part in a relation, then requires the entity file and constructs the entity
		/// from the model and the key parameters.
		/// </summary>
		private void GenerateDaoCreatePersistent (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			outf.WriteLine (tabs + "function create_persistent ()");
			outf.WriteLine (tabs + "{");
			this.IncreaseTabs (ref tabs);
			
			XmlNodeList xcolumns = xmlTable.SelectNodes ("COLUMNS/COLUMN");

			foreach (XmlElement xcolumn in xcolumns)
			{
				XmlNodeList xrelationsEnd = this.RelationsEnd (xcolumn);

				// Uses the column's first relation only, and a relation spanning several key
				// columns is fetched once for each of those columns.
				if (!this.IsGeneralization (xrelationsEnd) && xrelationsEnd.Count > 0 && this.IsPrimaryKeyColumn (xcolumn))
				{
					string relationName = this.RelationName ((XmlElement) xrelationsEnd [0]);

					outf.WriteLine (tabs + "$" + relationName + " = & $this->get_" + relationName + " ();");
				}
			}
			
			outf.WriteLine (tabs);

			string entityName = this.EntityName (xmlTable);
			this.GenerateRequireModel (xmlTable, outf, ref tabs);
			outf.Write (tabs + "$this->persistent = & new " + entityName + " ($this->datasource->model");
			// These arguments are matched to the entity constructor by position.
			// GenerateConstructorParametersDeclaration builds that parameter list by walking the
			// same key columns in document order.
			this.GenerateCreateConstructorParamsFromKeyArray (xmlTable, outf);
			outf.WriteLine (");");
			
			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);
		}

		private void GenerateRequireModel (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			string entityName = this.EntityName (xmlTable);
			outf.WriteLine (tabs + "require_once ('" + this.modelName + "/model/" + entityName + ".php');");
		}

		private void GenerateRequireDao (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			string daoName = this.DaoName (xmlTable);
			outf.WriteLine (tabs + "require_once ('" + this.modelName + "/model/" + daoName + ".php');");
		}

		/// <summary>
		/// Writes a PHP array literal that maps each key column name to its value. A key column
		/// that ends a non-generalization relation and is not auto-increment takes its value from
		/// the related object, for example 'PERSON_ID' =&gt; $owner-&gt;get_id (). Other columns
		/// use the parameter of the same lowercased name, for example 'ID' =&gt; $id.
		/// </summary>
		private void GenerateCreatePrimaryKeyArray (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
			int index = 0;

			outf.Write ("array (");

			foreach (XmlElement xcolumn in xkeyColumns)
			{
				XmlNodeList xrelationsEnd = this.RelationsEndSearchGeneralization (xcolumn);
								
				// RelationsEndSearchGeneralization returns a list, and only its first relation is
				// used.
				if (xrelationsEnd.Count > 0 && !this.IsGeneralization (xrelationsEnd) && !this.IsAutoIncrementColumn (xcolumn))
				{
					string fieldName = this.ColumnName (xcolumn);

					XmlElement xrelationEnd = (XmlElement) xrelationsEnd [0];
					string relationName = this.RelationName (xrelationEnd);
					XmlElement xrelationStartColumn = this.ForeignKeyCorrespondingStartColumn (xrelationEnd, xcolumn);
					string relationFieldName = this.FieldName (xrelationStartColumn);

					outf.Write ((index > 0 ? "," : String.Empty) + "'" + fieldName + "' => $" + relationName + "->get_" + relationFieldName + " ()");
				}
				else
				{
					string fieldName = this.FieldName (xcolumn);
					string columnName = this.ColumnName (xcolumn);
					outf.Write ((index > 0 ? "," : String.Empty) + "'" + columnName + "' => $" + fieldName);
				}

				index++;
			}

			outf.Write (")");
		}

		/// <summary>
		/// Writes the create_persistent arguments from the key columns. The first key column of
		/// each relation contributes that relation's variable, later columns of the same relation
		/// contribute nothing, and columns outside any relation contribute $this-&gt;&lt;field&gt;.
		/// </summary>
		private void GenerateCreateConstructorParamsFromKeyArray (XmlElement xmlTable, TextWriter outf)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
			ArrayList xrelationsWritten = new ArrayList ();

			foreach (XmlElement xsrcColumn in xkeyColumns)
			{
				string fieldName = this.FieldName (xsrcColumn);
				string data = null;
			
				XmlNodeList xrelationsEnd = this.RelationsEndSearchGeneralization (xsrcColumn);
				
				if (xrelationsEnd.Count > 0 && !this.IsGeneralization (xrelationsEnd))
				{
					XmlElement xrelationEnd = (XmlElement) xrelationsEnd [0];

					if (!this.IsFirstColumnOfRelation (xrelationsWritten, xrelationEnd))
						continue;

					string relationName = this.RelationName (xrelationEnd);
					// The lookup throws when the column has no counterpart in the relation's
					// FKFields.
					string destColumnName = this.ForeignKeyCorrespondingStartColumnName (xrelationEnd, xsrcColumn);

					data = "$" + relationName;
				}
				else
					data = "$this->" + fieldName;

				outf.Write (", " + data);
			}
		}

		/// <summary>
		/// Emits assignments from $keyarray into the DAO. Plain key fields come first, with date
		/// and time values normalised in place. Then, for each relation ending in the key, a key
		/// array for the related row is built and handed to set_&lt;relation&gt;_keyarray.
		/// </summary>
		private void GenerateDaoFieldInitFromKeyArray (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);

			foreach (XmlElement xsrcColumn in xkeyColumns)
			{
				string columnName = this.ColumnName (xsrcColumn);
				string fieldName = this.FieldName (xsrcColumn);
				XmlNodeList xrelationsEnd = this.RelationsEndSearchGeneralization (xsrcColumn);

				if (xrelationsEnd.Count == 0)
				{
					string data = "$keyarray ['" + columnName + "']";
					string columnType = this.ColumnType (xsrcColumn);

					if (columnType == "date" || columnType == "time")
						outf.WriteLine (tabs + data + " = $this->datasource->normalize_" + columnType + " (" + data + ");");

					outf.WriteLine (tabs + "$this->" + fieldName + " = " + data + ";");
				}
			}

			// Here the mapping keys are the left-hand FKFields names and the values are the
			// right-hand ones, so the related row's key is read from this row's own key columns.
			// FKFields ID=OWNER_ID followed by the backslash-n marker writes 'ID' => $keyarray
			// ['OWNER_ID'].
			foreach (XmlElement xrelationEnd in this.RelationsEndInPrimaryKey (xmlTable))
			{
				if (!this.IsGeneralization (xrelationEnd))
				{
					string relationName = this.RelationName (xrelationEnd);
					outf.WriteLine (tabs + "$" + relationName + "_keyarray = array (");
					this.IncreaseTabs (ref tabs);

					Hashtable destSourceMapping = this.ForeignKeyColumnMapping (xrelationEnd);

					foreach (string destColumnName in destSourceMapping.Keys)
					{
						string sourceColumnName = (string) destSourceMapping [destColumnName];
						outf.WriteLine (tabs + "'" + destColumnName + "' => $keyarray ['" + sourceColumnName + "'],");
					}

					this.DecreaseTabs (ref tabs);
					outf.WriteLine (tabs + ");");
					outf.WriteLine (tabs + "$this->set_" + relationName + "_keyarray ($" + relationName + "_keyarray);");
					outf.WriteLine (tabs);
				}
			}
		}

		/// <summary>
		/// Emits the entity constructor. A root entity calls the persistent base constructor,
		/// builds its key array and passes itself to the datasource's handle. A subtype only
		/// forwards its key parameters to the parent entity's constructor, so the handle call is
		/// made in the root constructor.
		/// </summary>
		private void GenerateConstructor (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			outf.Write (tabs + "function " + this.EntityName (xmlTable) + "(& $model");
			
			this.GenerateConstructorParametersDeclaration (xmlTable, outf);
			
			outf.WriteLine (")");
			outf.WriteLine (tabs + "{");

			string superClass = this.SuperClass (xmlTable);

			this.IncreaseTabs (ref tabs);

			// SuperClass returns the persistent base name exactly when the table has no
			// generalizing table.
			if (superClass == this.modelName + "_persistent")
				outf.WriteLine (tabs + "$this->" + this.modelName + "_persistent ($model);");
			else
			{
				outf.Write (tabs + "$this->" + superClass + " ($model");
				this.GenerateConstructorParametersPassing (xmlTable, outf);
				outf.WriteLine (");");
			}

			outf.WriteLine (tabs);
			

			if (superClass == this.modelName + "_persistent")
			{
				outf.Write (tabs + "$keyarray = ");
				this.GenerateCreatePrimaryKeyArray (xmlTable, outf, ref tabs);
				outf.WriteLine (";");
			
				outf.WriteLine (tabs + "$model->datasource->handle ($this, $keyarray);");
			}
			
			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);
		}

		/// <summary>
		/// True when the table itself has one auto-increment key column.
		/// </summary>
		private bool IsAutoIncrementTable (XmlElement xmlTable)
		{
			return this.AutoIncrementColumn (xmlTable) != null;
		}

		private bool IsAutoIncrementTableIncludeGeneralizations (XmlElement xmlTable)
		{
			return this.AutoIncrementColumnIncludeGeneralizations (xmlTable) != null;
		}

		/// <summary>
		/// Follows generalizing tables up to the root and returns the root's auto-increment key
		/// column, or null. The table's own columns are checked only when it has no parent.
		/// </summary>
		private XmlElement AutoIncrementColumnIncludeGeneralizations (XmlElement xmlTable)
		{
			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);
			
			if (xgeneralizingTable == null)
				return this.AutoIncrementColumn (xmlTable);
			else
				return this.AutoIncrementColumnIncludeGeneralizations (xgeneralizingTable); 
		}

		private XmlElement AutoIncrementColumn (XmlElement xmlTable)
		{
			// AutoInc and PrimaryKey are compared as numbers, so only key columns flagged 1 count.
			XmlNodeList xautoincs = xmlTable.SelectNodes ("COLUMNS/COLUMN [@AutoInc = 1 and @PrimaryKey = 1]");
			
			if (xautoincs.Count > 1)
				throw new Exception ("Strange, more than one autoincrement colum in table " + TableName (xmlTable));

			if (xautoincs.Count == 1)
				return (XmlElement) xautoincs.Item (0);
			else
				return null;
		}

		/// <summary>
		/// Maps the column through the generalization relation's FKFields to the parent's column
		/// and recurses until it reaches a table with no generalization relation, then reads that
		/// column's AutoInc flag. In a chain Car under Vehicle, Car.ID is judged by Vehicle's
		/// matching column.
		/// </summary>
		private bool IsAutoIncrementColumnIncludeGeneralizations (XmlElement xmlColumn)
		{
			XmlElement xtable = (XmlElement) xmlColumn.SelectSingleNode ("../..");
			XmlElement xgeneralizationRelation = this.GeneralizationRelation (xtable);

			if (xgeneralizationRelation == null)
				return this.IsAutoIncrementColumn (xmlColumn);
			else
			{
				XmlElement xparentColumn = this.ForeignKeyCorrespondingStartColumn (xgeneralizationRelation, xmlColumn);
				return this.IsAutoIncrementColumnIncludeGeneralizations (xparentColumn);
			}
		}

		private bool IsAutoIncrementColumn (XmlElement xmlColumn)
		{
			return xmlColumn.GetAttribute ("AutoInc") == "1";
		}

		/// <summary>
		/// Writes the entity constructor's parameters after $model. A key column that is
		/// auto-increment anywhere up the generalization chain becomes optional and defaults to
		/// NULL.
		/// </summary>
		private void GenerateConstructorParametersDeclaration (XmlElement xmlTable, TextWriter outf)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
			ArrayList xrelationsWritten = new ArrayList ();

			foreach (XmlElement xcolumn in xkeyColumns)
			{
				if (this.IsAutoIncrementColumnIncludeGeneralizations (xcolumn))
				{
					outf.Write (", $" + this.FieldName (xcolumn) + " = NULL");
				}
				else
				{
					XmlNodeList xrelationsEnd = this.RelationsEndSearchGeneralization (xcolumn);
					
					// Columns outside any relation, or under a generalization, take a plain value
					// parameter named after the lowercased column.
					if (xrelationsEnd.Count == 0 || this.IsGeneralization (xrelationsEnd))
						outf.Write (", $" + this.FieldName (xcolumn));
					else
					{
						// A key column covered by several relations adds one by-reference
						// parameter for each relation not already declared at an earlier column.
						foreach (XmlElement xrelation in xrelationsEnd)
						{
							string relationName = this.RelationName (xrelation);
							if (this.IsFirstColumnOfRelation (xrelationsWritten, xrelation))
								outf.Write (", & $"  + relationName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the arguments a subtype constructor passes to its parent: plain fields, or each
		/// relation object once, in key-column order.
		/// </summary>
		private void GenerateConstructorParametersPassing (XmlElement xmlTable, TextWriter outf)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
			ArrayList xrelationsWritten = new ArrayList ();
			
			foreach (XmlElement xcolumn in xkeyColumns)
			{
				XmlNodeList xrelationsEnd = this.RelationsEndSearchGeneralization (xcolumn);
				
				if (xrelationsEnd.Count == 0 || this.IsGeneralization (xrelationsEnd))
					outf.Write (", $" + this.FieldName (xcolumn));
				else
				{
					foreach (XmlElement xrelation in xrelationsEnd)
						if (this.IsFirstColumnOfRelation (xrelationsWritten, xrelation))
							outf.Write (", $" + this.RelationName (xrelation));
				}
			}
		}

		/// <summary>
		/// Emits constructor assignments: plain fields by value and relation objects by reference,
		/// one line for each relation of each key column.
		/// </summary>
		private void GenerateConstructorParametersInit (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);

			foreach (XmlElement xcolumn in xkeyColumns)
			{
				XmlNodeList xrelationsEnd = this.RelationsEndSearchGeneralization (xcolumn);
				
				if (xrelationsEnd.Count == 0 || this.IsGeneralization (xrelationsEnd))
				{
					string fieldName = this.FieldName (xcolumn);
					outf.WriteLine (tabs + "$this->" + fieldName + " = $" + fieldName + ";");
				}
				else
				{
					foreach (XmlElement xrelation in xrelationsEnd)
					{
						string relationName = this.RelationName (xrelation);
						outf.WriteLine (tabs + "$this->" + relationName + " = & $" + relationName + ";");
					}
				}
			}
		}

		/// <summary>
		/// For each relation ending in the key (looking through generalizations), emits a line that
		/// fetches the related persistent through the relation helper's DAO.
		/// </summary>
		private void GenerateConstructorParametersFromKeyArray (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			ArrayList xrelationsEndList = this.RelationsEndInPrimaryKeySearchGeneralization (xmlTable);
			
			foreach (XmlElement xrelation in xrelationsEndList)
			{
				string relationName = this.RelationName (xrelation);
				outf.WriteLine (tabs + "$" + relationName + " = & $" + this.RelationVariableName (xrelation) + "->" + this.DaoName (this.SourceTable (xrelation)) + "->get_persistent ();");
			}
		}

		private string SuperClass (XmlElement xmlTable)
		{
			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);

			return xgeneralizingTable != null ? this.EntityName (xgeneralizingTable) : this.modelName + "_persistent";
		}

		
		/// <summary>
		/// Every relation-kind test goes through RelationKindOfRelation, which throws when Kind
		/// holds no RelationKind value.
		/// </summary>
		private bool IsGeneralization (XmlElement xmlRelation)
		{
			return this.RelationKindOfRelation (xmlRelation) == RelationKind.Generalization;
		}

		private RelationKind RelationKindOfRelation (XmlElement xmlRelation)
		{
			// Enum.Parse accepts either a member name or its numeric value; the XPath queries
			// elsewhere compare Kind with the enum's number.
			return (RelationKind) Enum.Parse (typeof (RelationKind), xmlRelation.GetAttribute ("Kind"));
		}

		/// <summary>
		/// True when any relation in the list is a generalization; an empty list gives false.
		/// </summary>
		private bool IsGeneralization (XmlNodeList xmlRelations)
		{
			foreach (XmlElement xmlRelation in xmlRelations)
				if (this.IsGeneralization (xmlRelation))
					return true;

			return false;
		}

		private string RelationName (XmlElement xmlRelation)
		{
			return xmlRelation.GetAttribute ("RelationName").ToLower ();
		}

		/// <summary>
		/// For example, relation Owner into table Car gives owner_car_collection.
		/// </summary>
		private string RelationCollectionName (XmlElement xmlRelation)
		{
			return this.RelationName (xmlRelation) + "_" + this.TableName (this.DestTable (xmlRelation)).ToLower () + "_collection";
		}
		
		/// <summary>
		/// For example, relation Owner into table Car gives owner_car_rel; the result is used for
		/// PHP member and class names.
		/// </summary>
		private string RelationVariableName (XmlElement xmlRelation)
		{
			string name = this.RelationName (xmlRelation) + '_' + this.TableName (this.DestTable (xmlRelation)) + "_rel";
			return name.ToLower ();
		}

		/// <summary>
		/// Produces the same string as RelationVariableName. It is the key into the generated
		/// $this-&gt;relations array and the name passed to the relation base constructor.
		/// </summary>
		private string RelationUniqueName (XmlElement xmlRelation)
		{
			string name = this.RelationName (xmlRelation) + '_' + this.TableName (this.DestTable (xmlRelation)) + "_rel";
			return name.ToLower ();
		}

		/// <summary>
		/// For example, key columns ID and DAY give "ID, DAY"; the result is used for the export
		/// ORDER BY.
		/// </summary>
		private string PrimaryKeyColumnsCommaDelimited (XmlElement xmlTable)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
			StringBuilder buffer = new StringBuilder ();

			foreach (XmlElement xcolumn in xkeyColumns)
			{
				if (buffer.Length > 0) buffer.Append (", ");

				buffer.Append (this.ColumnName (xcolumn));
			}

			return buffer.ToString ();
		}

		private XmlNodeList PrimaryKeyColumns (XmlElement xmlTable)
		{
			return xmlTable.SelectNodes ("COLUMNS/COLUMN [@PrimaryKey = 1]");
		}

		/// <summary>
		/// The index is zero-based while XPath positions are one-based, so index 0 selects the
		/// first key column.
		/// </summary>
		private XmlElement PrimaryKeyColumn (XmlElement xmlTable, int index)
		{
			string xpath = "COLUMNS/COLUMN [@PrimaryKey = 1][position () = " + (index + 1) + "]";
			return (XmlElement) xmlTable.SelectSingleNode (xpath);
		}

		/// <summary>
		/// Only columns with PrimaryKey = 0 count; a column without the attribute is in neither
		/// this list nor PrimaryKeyColumns.
		/// </summary>
		private XmlNodeList NonPrimaryKeyColumns (XmlElement xmlTable)
		{
			return xmlTable.SelectNodes ("COLUMNS/COLUMN [@PrimaryKey = 0]");
		}

		private bool IsPrimaryKeyColumn (XmlElement xmlColumn)
		{
			return xmlColumn.GetAttribute ("PrimaryKey") == "1";
		}

		/// <summary>
		/// True when the relation ends at one of its destination table's key columns.
		/// </summary>
		private bool IsPrimaryKeyRelation (XmlElement xmlRelation)
		{
			return this.RelationsEndInPrimaryKey (this.DestTable (xmlRelation)).Contains (xmlRelation);
		}

		private XmlElement SourceTable (XmlElement relation)
		{
			string srcTableId = this.SourceTableId (relation);
			return (XmlElement) relation.OwnerDocument.SelectSingleNode ("/DBMODEL/METADATA/TABLES/TABLE [@ID = " + srcTableId + "]");
		}

		private XmlElement DestTable (XmlElement relation)
		{
			string destTableId = this.DestTableId (relation);
			return (XmlElement) relation.OwnerDocument.SelectSingleNode ("/DBMODEL/METADATA/TABLES/TABLE [@ID = " + destTableId + "]");
		}

		private string SourceTableId (XmlElement relation)
		{
			return relation.GetAttribute ("SrcTable");
		}

		private string DestTableId (XmlElement relation)
		{
			return relation.GetAttribute ("DestTable");
		}

		/// <summary>
		/// Walks all columns with one shared list of written relations, so a relation over several
		/// columns gets one accessor pair.
		/// </summary>
		private void GenerateFields (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xcolumns = xmlTable.SelectNodes ("COLUMNS/COLUMN");
			ArrayList xrelationsWritten = new ArrayList ();
			
			foreach (XmlElement xcolumn in xcolumns)
				this.GenerateField (xmlTable, xcolumn, xrelationsWritten, outf, ref tabs);
		}

		/// <summary>
		/// A column in no relation gets a field accessor; a column in relations gets one accessor
		/// for each relation not already seen in this pass.
		/// </summary>
		private void GenerateField (XmlElement xmlTable, XmlElement xmlColumn, ArrayList xmlRelationsWritten, TextWriter outf, ref string tabs)
		{
			XmlNodeList xrelationsEnd = this.RelationsEnd (xmlColumn);
			
			if (xrelationsEnd.Count == 0)
				this.GenerateFieldDaoDelegate (xmlColumn, null, outf, ref tabs);
			
			foreach (XmlElement xrelationEnd in xrelationsEnd)
				if (this.IsFirstColumnOfRelation (xmlRelationsWritten, xrelationEnd))
					this.GenerateFieldDaoDelegate (xmlColumn, xrelationEnd, outf, ref tabs);
		}

		/// <summary>
		/// True at the first column of a relation met in one pass over a table's columns, so a
		/// relation over several columns is written once.
		/// </summary>
		private bool IsFirstColumnOfRelation (ArrayList xmlRelationsWritten, XmlElement xmlRelation)
		{
			if (xmlRelationsWritten.Contains (xmlRelation))
				return false;

			xmlRelationsWritten.Add (xmlRelation);
			return true;
		}

		/// <summary>
		/// Emits entity accessors that delegate to $this-&gt;data. Relation accessors are named
		/// after the relation and pass by reference, and key columns get a getter only. A
		/// generalization relation in a subtype emits nothing.
		/// </summary>
		private void GenerateFieldDaoDelegate (XmlElement xmlColumn, XmlElement xmlRelation, TextWriter outf, ref string tabs)
		{
			string fieldName = xmlRelation != null ? this.RelationName (xmlRelation) : this.FieldName (xmlColumn);

			XmlElement xtable = (XmlElement) xmlColumn.SelectSingleNode ("../..");
			bool isPrimaryKeyColumn = this.IsPrimaryKeyColumn (xmlColumn);
			
			if (xmlRelation == null || !this.IsGeneralization (xmlRelation) || this.GeneralizingTable (xtable) == null)
			{
				outf.WriteLine (tabs + "function " + (xmlRelation != null ? "& " : string.Empty) + " get_" + fieldName + " ()");
				outf.WriteLine (tabs + "{");

				this.IncreaseTabs (ref tabs);
				
				outf.WriteLine (tabs + "return $this->data->get_" + fieldName + " ();");
				
				this.DecreaseTabs (ref tabs);
				
				outf.WriteLine (tabs + "}");

				if (!isPrimaryKeyColumn)
				{
					outf.WriteLine (tabs + "function set_" + fieldName + " (" + (xmlRelation != null ? "& " : string.Empty) + "$" + fieldName + ")");
					outf.WriteLine (tabs + "{");

					this.IncreaseTabs (ref tabs);
				
					outf.WriteLine (tabs + "$this->data->set_" + fieldName + " ($" + fieldName + ");");
				
					this.DecreaseTabs (ref tabs);
				
					outf.WriteLine (tabs + "}");
				}
			}
		}

		/// <summary>
		/// Emits a DAO member with a getter. Non-key columns also get a setter that normalises date
		/// and time values and marks the DAO dirty.
		/// </summary>
		private void GenerateDaoFieldMethods (XmlElement xmlColumn, TextWriter outf, ref string tabs)
		{
			string fieldName = this.FieldName (xmlColumn);
			
			outf.WriteLine (tabs);
			outf.WriteLine (tabs + "var $" + fieldName + ";");
			outf.WriteLine (tabs);

			bool isPrimaryKeyColumn = this.IsPrimaryKeyColumn (xmlColumn);

			outf.WriteLine (tabs + "function get_" + fieldName + " ()");
			outf.WriteLine (tabs + "{");
			
			this.IncreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "return $this->" + fieldName + ";");

			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);

			if (!isPrimaryKeyColumn)
			{
				string paramName = "$" + fieldName;
				string columnType = this.ColumnType (xmlColumn);
				
				outf.WriteLine (tabs + "function set_" + fieldName + " (" + paramName + ")");
				outf.WriteLine (tabs + "{");

				this.IncreaseTabs (ref tabs);
			
				if (columnType == "date" || columnType == "time")				
					outf.WriteLine (tabs + paramName + " = $this->datasource->normalize_" + columnType + " (" + paramName + ");");

				outf.WriteLine (tabs + "$this->" + fieldName + " = $" + fieldName + ";");
				outf.WriteLine (tabs + "$this->set_dirty ();");
				
				this.DecreaseTabs (ref tabs);
				
				outf.WriteLine (tabs + "}");
				outf.WriteLine (tabs);
			}
			
			outf.WriteLine (tabs);
		}

		/// <summary>
		/// Emits get_&lt;collection&gt;, which wraps the relation helper's get_children result in
		/// the model's persistent collection class.
		/// </summary>
		private void GenerateDaoRelationCollectionMethods (XmlElement xmlRelation, TextWriter outf, ref string tabs)
		{
			string collectionName = this.RelationCollectionName (xmlRelation);
			string relationVariableName = this.RelationVariableName (xmlRelation);

			outf.WriteLine (tabs + "function & get_" + collectionName + " ()");
			outf.WriteLine (tabs + "{");
			
			this.IncreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "$data_collection = & $this->" + relationVariableName + "->get_children ();");				
			outf.WriteLine (tabs + "$collection = & new " + this.modelName + "_persistent_collection ($data_collection);");	
			outf.WriteLine (tabs + "return $collection;");
			
			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);
		}

		/// <summary>
		/// Emits the DAO side of a relation ending at this table: the helper member, getters for
		/// the related persistent, its data and its key array, and setters. set_&lt;relation&gt; is
		/// written only when the relation does not end in the key columns;
		/// set_&lt;relation&gt;_data and set_&lt;relation&gt;_keyarray are always written.
		/// </summary>
		private void GenerateDaoRelationMethods (XmlElement xmlRelation, TextWriter outf, ref string tabs)
		{
			string relationName = this.RelationName (xmlRelation);
			bool isPrimaryKeyRelation = this.IsPrimaryKeyRelation (xmlRelation);

			string relationVariableName = this.RelationVariableName (xmlRelation);
			outf.WriteLine (tabs + "var $" + relationVariableName + ";");
			outf.WriteLine (tabs);

			outf.WriteLine (tabs + "function & get_" + relationName + " ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			// The emitted getter yields NULL while no relation helper is set.
			outf.WriteLine (tabs + "return $this->" + relationVariableName + " != NULL? $this->" + relationVariableName + "->parent->get_persistent (): NULL;");

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);

			if (!isPrimaryKeyRelation)
			{
				outf.WriteLine (tabs + "function set_" + relationName + " (& $" + relationName + ")");
				outf.WriteLine (tabs + "{");

				this.IncreaseTabs (ref tabs);

				outf.WriteLine (tabs + "$" + relationName + "_data = NULL;");
				outf.WriteLine (tabs + "if ($" + relationName + " != NULL)");
				outf.WriteLine (tabs + "{");

				this.IncreaseTabs (ref tabs);
			
				outf.WriteLine (tabs + "$" + relationName + "_data = & $" + relationName + "->data;");

				this.DecreaseTabs (ref tabs);

				outf.WriteLine (tabs + "}");
				outf.WriteLine (tabs + "$this->set_" + relationName + "_data ($" + relationName + "_data);");
				outf.WriteLine (tabs + "$this->set_dirty ();");
				this.DecreaseTabs (ref tabs);

				outf.WriteLine (tabs + "}");
				outf.WriteLine (tabs);

			}

			outf.WriteLine (tabs + "function & get_" + relationName + "_data ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			outf.WriteLine (tabs + "return $this->" + relationVariableName + " != NULL? $this->" + relationVariableName + "->parent: NULL;");

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);

			string data = relationName + "_data";

			outf.WriteLine (tabs + "function set_" + relationName + "_data (& $" + data + ")");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			// set_<relation>_data takes the helper from the new data object and, when it differs
			// from the current one, moves the entry in $this->relations over to it.
			outf.WriteLine (tabs + "$" + relationVariableName + " = NULL;");
			outf.WriteLine (tabs + "if ($" + data + " != NULL)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "$" + relationVariableName + " = & $" + data + "->" + relationVariableName + ";");

			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
			
			// PHP's && binds tighter than ||, so the swap runs when exactly one side is null, or
			// when both are set and their parent keys differ.
			outf.WriteLine (tabs + "if (($this->" + relationVariableName + " != null && $" + relationVariableName + " == null) || ($this->" + relationVariableName + " == null && $" + relationVariableName + " != null) || ($this->" + relationVariableName + " != null && $" + relationVariableName + " != null) && ($this->" + relationVariableName + "->parent->key != $" + relationVariableName + "->parent->key))");

			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			outf.WriteLine (tabs + "if ($this->" + relationVariableName + " != NULL)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			outf.WriteLine (tabs +"unset ($this->relations ['" + this.RelationUniqueName (xmlRelation) + "']);");

			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");

			outf.WriteLine (tabs + "if ($" + relationVariableName + " != NULL)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			outf.WriteLine (tabs + "$this->relations ['" + this.RelationUniqueName (xmlRelation) + "'] = & $" + relationVariableName + ";");

			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");

			outf.WriteLine (tabs + "$this->" + relationVariableName + " = & $" + relationVariableName + ";");

			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");

			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);

			outf.WriteLine (tabs + "function & get_" + relationName + "_keyarray ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			outf.WriteLine (tabs + "return $this->" + relationVariableName + " != NULL? $this->" + relationVariableName + "->parent->keyarray: NULL;");
			
			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs);

			outf.WriteLine (tabs + "function set_" + relationName + "_keyarray (& $keyarray)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			// The related row is looked up only when no key value is null; otherwise NULL is
			// passed to set_<relation>_data, which clears the relation.
			outf.WriteLine (tabs + "$data = NULL;");
			outf.WriteLine (tabs + "if (!$this->datasource->array_contains_null ($keyarray))");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			outf.WriteLine (tabs + "$data_helper = NULL;");
			outf.WriteLine (tabs + "$data = & $this->datasource->get_data ('" + this.EntityName (this.SourceTable (xmlRelation)) + "', $keyarray, $data_helper);");

			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");

			outf.WriteLine (tabs + "$this->set_" + relationName + "_data ($data);");

			this.DecreaseTabs (ref tabs);
			outf.WriteLine (tabs + "}");

			outf.WriteLine (tabs);
			outf.WriteLine (tabs);
		}

		/// <summary>
		/// The DAO body is written in this order: column members, then relation methods for
		/// relations ending here, then collection getters for relations starting here.
		/// </summary>
		private void GenerateDaoFields (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlNodeList xcolumns = xmlTable.SelectNodes ("COLUMNS/COLUMN");
			
			foreach (XmlElement xcolumn in xcolumns)
				this.GenerateDaoField (xmlTable, xcolumn, outf, ref tabs);

			XmlNodeList xrelationsEnd = this.RelationsEndOfTable (xmlTable);
			
			foreach (XmlElement xrelation in xrelationsEnd)
				if (!this.IsGeneralization (xrelation))
					this.GenerateDaoRelationMethods (xrelation, outf, ref tabs);

			XmlNodeList xrelationsStart = this.RelationsStartOfTable (xmlTable);
			
			foreach (XmlElement xrelation in xrelationsStart)
				if (!this.IsGeneralization (xrelation))
					this.GenerateDaoRelationCollectionMethods (xrelation, outf, ref tabs);
		}

		/// <summary>
		/// Only columns that no relation ends at get a DAO member; relation columns are reached
		/// through the relation methods.
		/// </summary>
		private void GenerateDaoField (XmlElement xmlTable, XmlElement xmlColumn, TextWriter outf, ref string tabs)
		{
			XmlNodeList xrelationsEnd = this.RelationsEnd (xmlColumn);
			
			if (!this.IsGeneralization (xrelationsEnd) && xrelationsEnd.Count == 0)
				this.GenerateDaoFieldMethods (xmlColumn, outf, ref tabs);
		}

		/// <summary>
		/// Finds the parent table: the one that starts a generalization relation ending at this
		/// table. It returns null for a root, and the first match in document order if several
		/// tables qualify.
		/// </summary>
		private XmlElement GeneralizingTable (XmlElement xmlTable)
		{
			string destTableId = xmlTable.GetAttribute ("ID");
			string xpath = "/DBMODEL/METADATA/TABLES/TABLE [RELATIONS_START/RELATION_START/@ID = /DBMODEL/METADATA/RELATIONS/RELATION [@DestTable = '" + destTableId + "'][@Kind = " + (int) RelationKind.Generalization + "]/@ID]";
			return (XmlElement) xmlTable.OwnerDocument.SelectSingleNode (xpath);
		}

		/// <summary>
		/// Returns the generalization relation ending at this table, or null.
		/// </summary>
		private XmlElement GeneralizationRelation (XmlElement xmlTable)
		{
			string destTableId = xmlTable.GetAttribute ("ID");
			string xpath = "/DBMODEL/METADATA/RELATIONS/RELATION [@DestTable = '" + destTableId + "'][@Kind = " + (int) RelationKind.Generalization + "]";
			return (XmlElement) xmlTable.OwnerDocument.SelectSingleNode (xpath);
		}

		/// <summary>
		/// Direct subtypes only: the tables at which a generalization relation from this table
		/// ends.
		/// </summary>
		private XmlNodeList SpecializedTables (XmlElement xmlTable)
		{
			string srcTableId = xmlTable.GetAttribute ("ID");
			string xpath = "/DBMODEL/METADATA/TABLES/TABLE [RELATIONS_END/RELATION_END/@ID = /DBMODEL/METADATA/RELATIONS/RELATION [@SrcTable = '" + srcTableId + "'][@Kind = " + (int) RelationKind.Generalization + "]/@ID]";
			return xmlTable.OwnerDocument.SelectNodes (xpath);
		}

		private ArrayList SpecializedTablesRecursively (XmlElement xmlTable)
		{
			ArrayList tree = new ArrayList ();
			this.SpecializedTablesRecursively (xmlTable, tree);
			return tree;
		}

		/// <summary>
		/// Adds each subtype after its own descendants, so A with child B and grandchild C gives
		/// [C, B].
		/// </summary>
		private void SpecializedTablesRecursively (XmlElement xmlTable, ArrayList list)
		{
			XmlNodeList xspecializedTables = this.SpecializedTables (xmlTable);
			
			foreach (XmlElement xspecializedTable in xspecializedTables)
			{
				this.SpecializedTablesRecursively (xspecializedTable, list);
				list.Add (xspecializedTable);
			}
		}

		/// <summary>
		/// Finds relations ending at the column's table whose FKFields contain "=", the column name
		/// and the two-character backslash-n marker, that is, relations that map some column onto
		/// this one.
		/// </summary>
		private XmlNodeList RelationsEnd (XmlElement xmlColumn)
		{
			string columnName = this.ColumnName (xmlColumn);
			string tableId = ((XmlElement) xmlColumn.ParentNode.ParentNode).GetAttribute ("ID");
			
			string xpath = "/DBMODEL/METADATA/RELATIONS/RELATION [@DestTable = '" + tableId + "'][contains (@FKFields, '=" + columnName + "\\n')]";
			return xmlColumn.OwnerDocument.SelectNodes (xpath);
		}

		private XmlNodeList RelationsEndOfTable (XmlElement xmlTable)
		{
			string tableId = xmlTable.GetAttribute ("ID");
			string xpath = "/DBMODEL/METADATA/RELATIONS/RELATION [@DestTable = '" + tableId + "']";
			return xmlTable.OwnerDocument.SelectNodes (xpath);
		}

		private XmlNodeList RelationsStartOfTable (XmlElement xmlTable)
		{
			string tableId = xmlTable.GetAttribute ("ID");
			string xpath = "/DBMODEL/METADATA/RELATIONS/RELATION [@SrcTable = '" + tableId + "']";
			return xmlTable.OwnerDocument.SelectNodes (xpath);
		}

		/// <summary>
		/// Collects the relations ending at non-key columns, each once, in column order.
		/// </summary>
		private ArrayList RelationsEndNotInPrimaryKey (XmlElement xmlTable)
		{
			ArrayList xrelationsEnd = new ArrayList ();
			return this.RelationsEndNotInPrimaryKey (xmlTable, xrelationsEnd);
		}
		
		private ArrayList RelationsEndNotInPrimaryKey (XmlElement xmlTable, ArrayList xmlRelationsEnd)
		{
			XmlNodeList xcolumns = this.NonPrimaryKeyColumns (xmlTable);
			
			foreach (XmlElement xcolumn in xcolumns)
			{
				XmlNodeList xrelations = this.RelationsEnd (xcolumn);
				
				foreach (XmlElement xrelation in xrelations)
					if (!xmlRelationsEnd.Contains (xrelation))
						xmlRelationsEnd.Add (xrelation);
			}

			return xmlRelationsEnd;
		}

		private ArrayList RelationsEndInPrimaryKey (XmlElement xmlTable)
		{
			ArrayList xrelationsEnd = new ArrayList ();
			return this.RelationsEndInPrimaryKey (xmlTable, xrelationsEnd);
		}
		
		private ArrayList RelationsEndInPrimaryKey (XmlElement xmlTable, ArrayList xmlRelationsEnd)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
			
			foreach (XmlElement xcolumn in xkeyColumns)
			{
				XmlNodeList xrelations = this.RelationsEnd (xcolumn);
				
				foreach (XmlElement xrelation in xrelations)
					if (!xmlRelationsEnd.Contains (xrelation))
						xmlRelationsEnd.Add (xrelation);
			}

			return xmlRelationsEnd;
		}

		private ArrayList RelationsEndInPrimaryKeySearchGeneralization (XmlElement xmlTable)
		{
			ArrayList xrelationsEnd = new ArrayList ();
			return this.RelationsEndInPrimaryKeySearchGeneralization (xmlTable, xrelationsEnd);
		}
		
		private ArrayList RelationsEndInPrimaryKeySearchGeneralization (XmlElement xmlTable, ArrayList xmlRelationsEnd)
		{
			XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
			
			foreach (XmlElement xcolumn in xkeyColumns)
			{
				XmlNodeList xrelations = this.RelationsEndSearchGeneralization (xcolumn);
				
				foreach (XmlElement xrelation in xrelations)
					if (!xmlRelationsEnd.Contains (xrelation))
						xmlRelationsEnd.Add (xrelation);
			}

			return xmlRelationsEnd;
		}

		/// <summary>
		/// Returns the column's own relation ends; the generalizing table is consulted only when
		/// RelationsEnd yields null.
		/// </summary>
		private XmlNodeList RelationsEndSearchGeneralization (XmlElement xmlColumn)
		{
			XmlNodeList result = null;

			while (true)
			{
				result = this.RelationsEnd (xmlColumn);
				
				if (result == null)
				{
					XmlElement table = (XmlElement) xmlColumn.ParentNode.ParentNode;

					if (table != null)
					{
						string columnName = this.ColumnName (xmlColumn);
						table = this.GeneralizingTable (table);
						xmlColumn = this.ColumnOfName (table, columnName);
					}
					else
					{
						break;
					}
				}
				else
				{
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Looks up a column by its exact ColName and returns null when there is none.
		/// </summary>
		private XmlElement ColumnOfName (XmlElement xmlTable, string columnName)
		{
			return (XmlElement) xmlTable.SelectSingleNode ("COLUMNS/COLUMN [@ColName = '" + columnName + "']");
		}

		private bool IsColumnBelongsToRelationEnd (XmlElement xmlColumn)
		{
			return this.RelationsEnd (xmlColumn).Count > 0;
		}

		/// <summary>
		/// The lowercased column name, for example ORDER_DATE gives order_date; used for PHP
		/// member, parameter and method names.
		/// </summary>
		private string FieldName (XmlElement xmlColumn)
		{
			return this.FieldName (this.ColumnName (xmlColumn));
		}

		/// <summary>
		/// Trimmed but not lowercased; FieldName does the lowercasing.
		/// </summary>
		private string ColumnName (XmlElement xmlColumn)
		{
			return xmlColumn.GetAttribute ("ColName").Trim ();
		}

		private string FieldName (string columnName)
		{
			return columnName.ToLower ();
		}

		/// <summary>
		/// Each indentation level is one tab character.
		/// </summary>
		private void IncreaseTabs (ref string tabs)
		{
			tabs = tabs + '\t';
		}

		/// <summary>
		/// Removes one tab; on an empty string Substring throws, so every call needs an earlier
		/// IncreaseTabs.
		/// </summary>
		private void DecreaseTabs (ref string tabs)
		{
			tabs = tabs.Substring (0, tabs.Length - 1);
		}

		private string TableName (XmlElement xmlTable)
		{
			return xmlTable.GetAttribute ("Tablename");			
		}

		/// <summary>
		/// The lowercased table name, used as the PHP entity class and file name.
		/// </summary>
		private string EntityName (XmlElement xmlTable)
		{
			return this.EntityName (this.TableName (xmlTable));
		}

		private string EntityName (string tablename)
		{
			return tablename.ToLower ();
		}

		/// <summary>
		/// A null table stands for the root level: the model's base data class, for example
		/// shop_data_mysql, which root DAOs extend.
		/// </summary>
		private string DaoName (XmlElement xmlTable)
		{
			return xmlTable != null ? this.DaoName (this.TableName (xmlTable)) : this.modelName + "_data_" + this.dbType.ToLower ();
		}

		private string DaoName (string tablename)
		{
			// For example, table Car with MySQL gives car_data_mysql.
			return tablename.ToLower () + "_data_" + this.dbType.ToLower ();
		}

		/// <summary>
		/// Writes data/&lt;table&gt;_data_&lt;db&gt;.php every time, regardless of Force. The file
		/// requires the datasource base and either the parent DAO or the base data class, defines
		/// the DAO class, and then defines the relation helper classes after its closing brace.
		/// </summary>
		private void GenerateDao (XmlElement xmlTable)
		{
			string daoName = this.DaoName (xmlTable);
			FileInfo file = new FileInfo (this.outputDir + "/data/" + daoName + ".php");

			if (!file.Directory.Exists) file.Directory.Create ();

			TextWriter outf = new StreamWriter (file.FullName);
			string tabs = String.Empty;
			
			try
			{
				outf.WriteLine ("<?php");
				outf.WriteLine (tabs + "/*");
				outf.WriteLine (tabs + "WARNING. Generated by ModelGenerator. It will be overwritten at each generation.");
				outf.WriteLine (tabs + "*/");
				
				this.IncreaseTabs (ref tabs);
				
				outf.WriteLine (tabs + "require_once ('" + this.modelName + "/data/" + this.modelName + "_datasource_" + this.dbType.ToLower () + ".php');");
				
				XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);

				if (xgeneralizingTable != null)
					outf.WriteLine (tabs + "require_once ('" + this.modelName + "/data/" + this.DaoName (xgeneralizingTable) + ".php');");
				else
					outf.WriteLine (tabs + "require_once ('" + this.modelName + "/data/" + this.modelName + "_data_" + this.dbType.ToLower () + ".php');");

				outf.WriteLine (tabs);
				// DaoName of a null generalizing table yields the base data class, so this one
				// expression covers both roots and subtypes.
				outf.WriteLine (tabs + "class " + daoName + " extends " + this.DaoName (xgeneralizingTable));
				outf.Write (tabs);
				outf.WriteLine ("{");
				
				this.IncreaseTabs (ref tabs);

				this.GenerateDaoRelationsStartDeclaration (xmlTable, outf, ref tabs);

				this.GenerateDaoConstructor (xmlTable, outf, ref tabs);

				this.GenerateDaoKeyarrayFromQuery (xmlTable, outf, ref tabs);

				this.GenerateDaoFields (xmlTable, outf, ref tabs);

				this.GenerateDaoCreatePersistent (xmlTable, outf, ref tabs);

				this.GenerateDaoSubType (xmlTable, outf, ref tabs);

				outf.WriteLine (tabs);
			
				this.GenerateDaoInsert (xmlTable, outf, ref tabs);
			
				outf.WriteLine (tabs);
				
				this.GenerateDaoUpdate (xmlTable, outf, ref tabs);

				outf.WriteLine (tabs);

				this.GenerateDaoSelect (xmlTable, outf, ref tabs);
				
				outf.WriteLine (tabs);

				this.GenerateDaoDelete (xmlTable, outf, ref tabs);
				
				outf.WriteLine (tabs);

				this.GenerateDaoExport (xmlTable, outf, ref tabs);
				
				outf.WriteLine (tabs);

				this.DecreaseTabs (ref tabs);
				
				outf.Write (tabs);
				outf.WriteLine ("}");

				this.GenerateDaoRelationsStartDefinition (xmlTable, outf, ref tabs);

				this.DecreaseTabs (ref tabs);

				outf.WriteLine ("?>");
			
				outf.Flush ();
			}
			finally
			{
				outf.Close ();
			}
		}

		/// <summary>
		/// Writes only the fetch expression, with no semicolon, so it can sit inside a while
		/// condition.
		/// </summary>
		private void GenerateDaoFetchAssoc (TextWriter outf, ref string tabs)
		{
			if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
				outf.Write ("$array = & mysql_fetch_assoc ($result)");
			else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
				outf.Write ("$array = & odbc_fetch_array ($result)");
		}
		
		private void GenerateDaoFreeResult (TextWriter outf, ref string tabs)
		{
			if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
				outf.WriteLine (tabs + "mysql_free_result ($result);");
			else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
				outf.WriteLine (tabs + "odbc_free_result ($result);");			
		}
		
		/// <summary>
		/// Emits persistent_subtype, which asks each direct subtype table whether it holds a row
		/// with the given key and returns the matching subtype name, or this table's name when none
		/// does. A table without subtypes just returns its lowercased name.
		/// </summary>
		private void GenerateDaoSubType (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			string tablename = this.TableName (xmlTable);
			
			XmlNodeList xspecializedTables = this.SpecializedTables (xmlTable);
			int maxlen = 0;

			foreach (XmlElement xspecializedTable in xspecializedTables)
				maxlen = Math.Max (maxlen, this.TableName (xspecializedTable).Length);

			outf.WriteLine (tabs + "function persistent_subtype (& $keyarray)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			if (xspecializedTables.Count > 0)
			{
				int index = 0;
				outf.WriteLine (tabs + "$query = '");

				this.IncreaseTabs (ref tabs);

				foreach (XmlElement xspecializedTable in xspecializedTables)
				{
					if (index > 0)
						outf.WriteLine (tabs + "UNION");

					string specializedTableName = this.TableName (xspecializedTable).ToLower ();
					// Padding gives every subtype literal the length of the longest name, and the
					// generated code trims it away. With subtypes Car and Truck, car becomes 'car
					// '.
					specializedTableName = specializedTableName.PadRight (maxlen, ' ');
					
					// The \\' in C# becomes \' in the PHP single-quoted string, which is a plain
					// quote in the SQL.
					outf.Write (tabs + "SELECT \\'" + specializedTableName + "\\' AS subtype FROM " + specializedTableName + " WHERE ");
					
					string separator = string.Empty;
					
					XmlNodeList xkeyColumns = this.PrimaryKeyColumns (xmlTable);
 					int paramIndex = 0;

					foreach (XmlElement xsrcColumn in xkeyColumns)
					{
						// Key columns are paired by position: the value for the parent's i-th key
						// column is compared with the subtype's i-th key column.
						XmlElement xdestColumn = this.PrimaryKeyColumn (xspecializedTable, paramIndex);
						
						string columnName = this.ColumnName (xsrcColumn);
						outf.WriteLine (separator);
						
						string data = "$keyarray ['" + columnName + "']";
						
						string paramAdapterMethodName = this.DbParamAdapterMethodName (xsrcColumn);
				
						outf.Write (tabs + this.ColumnName (xdestColumn) + " = '.$this->datasource->" + paramAdapterMethodName + "(" + data + ").'");

						// Multiple key conditions are joined with AND, as in the other queries.
						separator = " AND";
						
						paramIndex++;
					}

					outf.WriteLine (tabs);

					index++;
				}

				this.DecreaseTabs (ref tabs);

				outf.WriteLine (tabs + "';");

				outf.WriteLine (tabs);
				// The generated else branch must follow directly, because GenerateDaoExecuteQuery
				// ends with the closing brace of its if (!$result) block.
				this.GenerateDaoExecuteQuery (outf, ref tabs);
				outf.WriteLine (tabs + "else");
				outf.WriteLine (tabs + "{");

				this.IncreaseTabs (ref tabs);

				if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
					outf.WriteLine (tabs + "$array = & mysql_fetch_assoc ($result);");
				else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
					outf.WriteLine (tabs + "$array = & odbc_fetch_array ($result);");

				outf.WriteLine (tabs + "if (!$array)");
				outf.WriteLine (tabs + "{");
				
				this.IncreaseTabs (ref tabs);

				if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
					outf.WriteLine (tabs + "mysql_free_result ($result);");
				else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
					outf.WriteLine (tabs + "odbc_free_result ($result);");			

				outf.WriteLine (tabs + "return '" + tablename + "';");
				
				this.DecreaseTabs (ref tabs);

				outf.WriteLine (tabs + "}");
				outf.WriteLine (tabs + "else");
				outf.WriteLine (tabs + "{");

				this.IncreaseTabs (ref tabs);

				outf.WriteLine (tabs + "$subtype = trim ($array ['subtype']);");
				
				if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
					outf.WriteLine (tabs + "mysql_free_result ($result);");
				else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
					outf.WriteLine (tabs + "odbc_free_result ($result);");			

				outf.WriteLine (tabs + "return $subtype;");

				this.DecreaseTabs (ref tabs);
				
				outf.WriteLine (tabs + "}");

				this.DecreaseTabs (ref tabs);

				outf.WriteLine (tabs + "}");
			}
			else
				outf.WriteLine (tabs + "return '" + tablename.ToLower () + "';");

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}
		
		/// <summary>
		/// These wrappers forward to the MySQL-named generators for both database types; the shared
		/// query block they use branches on dbType where the emitted calls differ.
		/// </summary>
		private void GenerateDaoInsert (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoInsertMySQL (xmlTable, outf, ref tabs);
		}

		private void GenerateDaoUpdate (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoUpdateMySQL (xmlTable, outf, ref tabs);
		}

		private void GenerateDaoSelect (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoSelectMySQL (xmlTable, outf, ref tabs);
		}

		private void GenerateDaoDelete (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoDeleteMySQL (xmlTable, outf, ref tabs);
		}

		private string ColumnNamesCommaDelimited (XmlElement xmlTable)
		{
			XmlNodeList xcolumns = xmlTable.SelectNodes ("COLUMNS/COLUMN");
			StringBuilder buffer = new StringBuilder ();

			foreach (XmlElement xcolumn in xcolumns)
			{
				if (buffer.Length > 0)
					buffer.Append (", ");

				buffer.Append (this.ColumnName (xcolumn));
			}

			return buffer.ToString ();
		}

		/// <summary>
		/// Builds the VALUES list for export. Each row value goes through the result_ adapter and
		/// then the param_ adapter, for example '.$datasource-&gt;param_string
		/// ($datasource-&gt;result_string ($array ['NAME'])).'.
		/// </summary>
		private string ColumnValuesCommaDelimited (XmlElement xmlTable)
		{
			XmlNodeList xcolumns = xmlTable.SelectNodes ("COLUMNS/COLUMN");
			StringBuilder buffer = new StringBuilder ();

			foreach (XmlElement xcolumn in xcolumns)
			{
				if (buffer.Length > 0)
					buffer.Append (", ");
				
				buffer.Append ("'.$datasource->" + this.DbParamAdapterMethodName (xcolumn) + " ($datasource->" + this.DbResultAdapterMethodName (xcolumn) + " ($array ['" + this.ColumnName (xcolumn) + "'])).'");
			}

			return buffer.ToString ();
		}		
		
		/// <summary>
		/// Emits export, which writes one INSERT statement for each row of the table, ordered by
		/// key, to a gz file handle, each followed by CRLF.
		/// </summary>
		private void GenerateDaoExport (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			outf.WriteLine (tabs + "function export (& $file)");
			outf.WriteLine (tabs + "{");
			
			this.IncreaseTabs (ref tabs);
			// The local $datasource is what the fragments from ColumnValuesCommaDelimited refer
			// to, so it is defined before the loop.
			outf.WriteLine (tabs + "$datasource = & $this->datasource;");

			outf.WriteLine (tabs + "$query = 'SELECT * FROM " + this.TableName (xmlTable) + " ORDER BY " + this.PrimaryKeyColumnsCommaDelimited (xmlTable) + "';");
			this.GenerateDaoExecuteQuery (outf, ref tabs);
			outf.WriteLine (tabs + "else");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			outf.Write (tabs + "while (");
			this.GenerateDaoFetchAssoc (outf, ref tabs);
			outf.WriteLine (")");

			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			outf.WriteLine (tabs + "$query = 'INSERT INTO " + this.TableName (xmlTable) + " (" + this.ColumnNamesCommaDelimited (xmlTable) + ") VALUES (" + this.ColumnValuesCommaDelimited (xmlTable) + ");';");
			outf.WriteLine (tabs + "gzwrite($file, $query);");
			outf.WriteLine (tabs + "gzwrite ($file, \"\\r\\n\");");
			
			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
			
			this.GenerateDaoFreeResult (outf, ref tabs);

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");

			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// Emits update, which sets every non-key column and matches on every key column; relation
		/// columns read their values from the *_keyarray locals emitted first.
		/// </summary>
		private void GenerateDaoUpdateMySQL (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			string tablename = this.TableName (xmlTable);

			outf.WriteLine (tabs + "function update ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);

			if (xgeneralizingTable != null)
			{
				// A subtype updates its parent's row first, then its own non-key columns.
				// Select_fields is chained to the parent in the same way; delete, parent last.
				outf.WriteLine (tabs + "parent::update ();");
				outf.WriteLine (tabs);
			}

			// This must come before the query, because GenerateDaoFieldEqualityStmt refers to the
			// $<relation>_keyarray locals declared here.
			this.GenerateDaoKeyArrayVariables (xmlTable, outf, ref tabs);
			
			outf.WriteLine (tabs);
			outf.Write (tabs + "$query = 'UPDATE " + tablename + " SET");

			this.IncreaseTabs (ref tabs);

			string initialSeparator = string.Empty;
			XmlNodeList xcolumns = this.NonPrimaryKeyColumns (xmlTable);

			foreach (XmlElement xcolumn in xcolumns)
				this.GenerateDaoFieldEqualityStmt (xcolumn, ",", ref initialSeparator, outf, ref tabs);
			
			outf.WriteLine (tabs);
			outf.Write (tabs + "WHERE");
			
			initialSeparator = string.Empty;
			xcolumns = this.PrimaryKeyColumns (xmlTable);

			foreach (XmlElement xcolumn in xcolumns)
				this.GenerateDaoFieldEqualityStmt (xcolumn, "AND", ref initialSeparator, outf, ref tabs);
				
			outf.WriteLine (tabs);

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "';");

			outf.WriteLine (tabs);

			this.GenerateDaoExecuteQuery (outf, ref tabs);
			
			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		private void GenerateDaoKeyArrayVariables (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoKeyArrayVariables (xmlTable, false, outf, ref tabs);
		}

		/// <summary>
		/// Emits a $&lt;relation&gt;_keyarray local for each column that ends a non-generalization
		/// relation, or only for key columns when primaryKeyOnly is set. A relation over several
		/// columns gets one identical line for each of its columns.
		/// </summary>
		private void GenerateDaoKeyArrayVariables (XmlElement xmlTable, bool primaryKeyOnly, TextWriter outf, ref string tabs)
		{
			XmlNodeList xcolumns = xmlTable.SelectNodes ("COLUMNS/COLUMN");
			
			foreach (XmlElement xcolumn in xcolumns)
			{
				if (!primaryKeyOnly || this.IsPrimaryKeyColumn (xcolumn))
				{
					XmlNodeList xrelationsEnd = this.RelationsEnd (xcolumn);

					if (xrelationsEnd.Count > 0 && !this.IsGeneralization (xrelationsEnd))
					{
						string relationName = this.RelationName ((XmlElement) xrelationsEnd [0]);
						
						outf.WriteLine (tabs + "$" + relationName + "_keyarray = & $this->get_" + relationName + "_keyarray ();");
					}
				}
			}

			outf.WriteLine (tabs);
		}

		/// <summary>
		/// Emits insert, which returns the key array. A subtype inserts its parent row first and
		/// keeps the returned keys. A table with its own auto-increment key inserts an empty row,
		/// reads the new key back and sets the key fields from it; other tables insert every column
		/// explicitly.
		/// </summary>
		private void GenerateDaoInsertMySQL (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			XmlElement xautoincColumn = this.AutoIncrementColumn (xmlTable);
			bool isAutoIncTable = xautoincColumn != null;
			
			string tablename = this.TableName (xmlTable);

			outf.WriteLine (tabs + "function & insert ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);

			// parent::insert returns the parent's key array, which this insert also returns when
			// the table has no auto-increment key of its own.
			if (xgeneralizingTable != null)
			{
				outf.WriteLine (tabs + "$keyarray = & parent::insert ();");				
				outf.WriteLine (tabs);
			}
			else
				outf.WriteLine (tabs + "$keyarray = NULL;");
			
			if (!isAutoIncTable)
			{
				this.GenerateDaoKeyArrayVariables (xmlTable, outf, ref tabs);
				
				XmlNodeList xcolumns = xmlTable.SelectNodes ("COLUMNS/COLUMN");

				outf.Write (tabs + "$query = 'INSERT INTO " + tablename + " (");

				this.IncreaseTabs (ref tabs);

				string toSeparate = string.Empty;
				
				foreach (XmlElement xcolumn in xcolumns)
				{
					string columnName = this.ColumnName (xcolumn);
					
					outf.WriteLine (toSeparate);
					outf.Write (tabs + columnName);

					toSeparate = ",";
				}
				
				outf.WriteLine (tabs);
				outf.Write (tabs + ") VALUES (");

				toSeparate = string.Empty;

				foreach (XmlElement xcolumn in xcolumns)
				{
					string fieldName = this.FieldName (xcolumn);

					outf.WriteLine (toSeparate);

					string data = null;
					
					XmlNodeList xrelationEnds = this.RelationsEndSearchGeneralization (xcolumn);

					if (xrelationEnds.Count > 0 && !this.IsGeneralization (xrelationEnds))
					{
						XmlElement xrelationEnd = (XmlElement) xrelationEnds [0];
						string relationName = this.RelationName (xrelationEnd);
						string destColumnName = this.ForeignKeyCorrespondingStartColumnName (xrelationEnd, xcolumn);
						data = "$" + relationName + "_keyarray ['" + destColumnName + "']";
					}
					else
						data = "$this->" + fieldName;
					
					string defaultValue = this.GetDefaultValue (xcolumn);
					string paramAdapterMethodName = this.DbParamAdapterMethodName (xcolumn);
					
					// A default value is passed to the param_ adapter as a second argument.
					if (defaultValue != null && defaultValue.Length > 0)
						data = data + ", $this->datasource->" + paramAdapterMethodName + "(" + defaultValue + ")";

					outf.Write (tabs + "'.$this->datasource->" + paramAdapterMethodName + "(" + data + ").'");
					
					toSeparate = ",";
				}

				outf.WriteLine (tabs);

				this.DecreaseTabs (ref tabs);

				outf.WriteLine (tabs + ")';");
				outf.WriteLine (tabs);

				this.GenerateDaoExecuteQuery (outf, ref tabs);
			}
			else
			{
				// The database fills the whole new row; MySQL then reads the id through
				// mysql_insert_id, and ODBC through SELECT MAX of the key column.
				outf.WriteLine (tabs + "$query = 'INSERT INTO " + tablename + " () VALUES ()';");
				
				this.GenerateDaoExecuteQuery (outf, ref tabs);

				if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
					outf.WriteLine (tabs + "$keyarray = array ('" + this.ColumnName (xautoincColumn) + "' => mysql_insert_id ($this->datasource->link));");
				else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())
				{
					string autoincColumnName = this.ColumnName (xautoincColumn);

					outf.WriteLine (tabs + "$query = 'SELECT MAX(" + autoincColumnName + ") AS " + autoincColumnName + " FROM " + tablename + "';");
					this.GenerateDaoExecuteQuery (outf, ref tabs);

					// For ODBC the key array is the fetched row, with one entry named after the
					// auto-increment column; no row raises E_USER_ERROR.
					outf.WriteLine (tabs + "$keyarray = & odbc_fetch_array ($result);");
					outf.WriteLine (tabs + "if (!$keyarray)");
					outf.WriteLine (tabs + "{");
					
					this.IncreaseTabs (ref tabs);
					
					outf.WriteLine (tabs + "trigger_error ('not found.', E_USER_ERROR);");
					
					this.DecreaseTabs (ref tabs);
					
					outf.WriteLine (tabs + "}");
					outf.WriteLine (tabs + "odbc_free_result ($result);");
				}

				// Sets the DAO's key fields from the key array just read back.
				this.GenerateDaoFieldInitFromKeyArray (xmlTable, outf, ref tabs);
			}

			outf.WriteLine (tabs + "return $keyarray;");

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// GetAttribute returns an empty string when the attribute is absent, and callers treat
		/// that as no default.
		/// </summary>
		private string GetDefaultValue (XmlElement xmlColumn)
		{
			return xmlColumn.GetAttribute ("DefaultValue");
		}

		/// <summary>
		/// Emits the standard query block: time the call, run the query on the datasource link,
		/// record the time, trace the query, and raise E_USER_ERROR with the driver's error message
		/// and the query when the result is false. Callers may append an else block right after it.
		/// </summary>
		private void GenerateDaoExecuteQuery (TextWriter outf, ref string tabs)
		{
			outf.WriteLine (tabs + "$time = $this->datasource->get_time ();");

			if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
				outf.WriteLine (tabs + "$result = mysql_query ($query, $this->datasource->link);");
			else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
				outf.WriteLine (tabs + "$result = odbc_exec ($this->datasource->link, $query);");

			outf.WriteLine (tabs + "$this->datasource->record_query_time ($query, $time);");
			outf.WriteLine (tabs + "$this->datasource->trace ($this, $query);");

			outf.WriteLine (tabs + "if (!$result)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
				outf.WriteLine (tabs + "trigger_error (mysql_error ($this->datasource->link).\"\\n\".$query, E_USER_ERROR);");
			else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
				outf.WriteLine (tabs + "trigger_error (odbc_errormsg ($this->datasource->link).\"\\n\".$query, E_USER_ERROR);");

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// For example, a VARCHAR column gives param_string and a DATE column gives param_date.
		/// </summary>
		private string DbParamAdapterMethodName (XmlElement xmlColumn)
		{
			return "param_" + this.ColumnType (xmlColumn);
		}

		private string DbResultAdapterMethodName (XmlElement xmlColumn)
		{
			return "result_" + this.ColumnType (xmlColumn);
		}
		
		/// <summary>
		/// Maps the column's TypeName from the DATATYPES table onto an adapter suffix; for example
		/// BIGINT gives integer and TEXT gives string. An unlisted type throws. Any exception on
		/// the way, such as one from a missing datatype element, is rethrown with the same message
		/// and the original as its inner exception.
		/// </summary>
		private string ColumnType (XmlElement xmlColumn)
		{
			try
			{
				string datatypeName = this.DatatypeName (xmlColumn);

				switch (datatypeName)
				{
					case "TINYBLOB":
					case "BLOB":
					case "MEDIUMBLOB":
					case "LONGBLOB":
					case "TINYINT":
					case "SMALLINT":
					case "MEDIUMINT":
					case "INT":
					case "INTEGER":
					case "BIGINT":
					case "YEAR":
						return "integer";
				
					case "FLOAT":
					case "DOUBLE":
					case "REAL":
					case "DECIMAL":
					case "NUMERIC":
						return "float";
				
					case "DATE":
						return "date";
					case "DATETIME":
						return "datetime";
					case "TIMESTAMP":
						return "timestamp";
					case "TIME":
						return "time";
				
					case "CHAR":
					case "VARCHAR":
					case "TINYTEXT":
					case "TEXT":
					case "MEDIUMTEXT":
					case "LONGTEXT":
						return "string";
				
					case "BIT":
					case "BOOL":
						return "boolean";
				}
				
				throw new Exception ("type " + datatypeName + " unsupported.");
			}
			catch (Exception ex)
			{
				throw new Exception (ex.Message, ex);
			}
		}

		private string DatatypeName (XmlElement xmlColumn)
		{
			return this.Datatype (xmlColumn).GetAttribute ("TypeName");
		}
		
		private XmlElement Datatype (XmlElement xmlColumn)
		{
			string idDatatype = xmlColumn.GetAttribute ("idDatatype");
			string xpath = "/DBMODEL/SETTINGS/DATATYPES/DATATYPE [@ID = '" + idDatatype + "']";
			return (XmlElement) xmlColumn.OwnerDocument.SelectSingleNode (xpath);
		}

		private Hashtable ForeignKeyColumnMapping (XmlElement xmlRelation)
		{
			return this.ForeignKeyColumnMapping (xmlRelation, false);
		}

		/// <summary>
		/// Parses FKFields, a run of "left=right" pairs each ended by a backslash followed by n.
		/// With targetInKey false the keys are the left names; with true, keys and values swap.
		/// "ID=OWNER_ID" plus the marker gives {ID: OWNER_ID}, or {OWNER_ID: ID} when swapped. Text
		/// after the last marker is not added, a pair without "=" makes tokens[1] throw, and a
		/// repeated key keeps its last value.
		/// </summary>
		private Hashtable ForeignKeyColumnMapping (XmlElement xmlRelation, bool targetInKey)
		{
			Hashtable mapping = new Hashtable ();
			string fkfields = xmlRelation.GetAttribute ("FKFields");
			StringBuilder buffer = new StringBuilder ();

			for (int index = 0; index < fkfields.Length; index++)
			{
				char selectedChar = fkfields [index];

				if (selectedChar == '\\' && index < fkfields.Length - 1 && fkfields [index + 1] == 'n')
				{
					string[] tokens = buffer.ToString ().Split ('=');

					if (targetInKey)
						mapping [tokens [1].Trim ()] = tokens [0].Trim ();	
					else
						mapping [tokens [0].Trim ()] = tokens [1].Trim ();	

					buffer.Length = 0;
					// Steps onto the 'n' so that the loop's own increment moves past the marker.
					index++;
				}
				else
					buffer.Append (selectedChar);
			}

			return mapping;
		}

		/// <summary>
		/// Returns the source-table column that matches a destination column, using the swapped
		/// mapping; it throws when the column is not in FKFields.
		/// </summary>
		private XmlElement ForeignKeyCorrespondingStartColumn (XmlElement xmlRelation, XmlElement destColumn)
		{
			string srcColumnName = this.ForeignKeyCorrespondingStartColumnName (xmlRelation, destColumn);
			XmlElement xsrcTable = this.SourceTable (xmlRelation);
			return this.ColumnOfName (xsrcTable, srcColumnName);
		}
		
		private string ForeignKeyCorrespondingStartColumnName (XmlElement xmlRelation, XmlElement destColumn)
		{
			string destColumnName = this.ColumnName (destColumn);
			Hashtable destSourceMapping = this.ForeignKeyColumnMapping (xmlRelation, true);
			string srcColumnName = (string) destSourceMapping [destColumnName];
						
			if (srcColumnName == null)
				throw new Exception ("Cannot find corresponding target field for " + destColumnName + " in " + this.RelationString (xmlRelation));

			return srcColumnName;
		}

		/// <summary>
		/// Returns the destination column for a source column; it throws when the source column is
		/// not mapped.
		/// </summary>
		private XmlElement ForeignKeyCorrespondingDestColumn (XmlElement xmlRelation, XmlElement sourceColumn)
		{
			string destColumnName = this.ForeignKeyCorrespondingDestColumnName (xmlRelation, sourceColumn);
			XmlElement xdestTable = this.DestTable (xmlRelation);
			return this.ColumnOfName (xdestTable, destColumnName);
		}
		
		private string ForeignKeyCorrespondingDestColumnName (XmlElement xmlRelation, XmlElement sourceColumn)
		{
			string sourceColumnName = this.ColumnName (sourceColumn);
			Hashtable destSourceMapping = this.ForeignKeyColumnMapping (xmlRelation, false);
			string destColumnName = (string) destSourceMapping [sourceColumnName];
						
			if (destColumnName == null)
				throw new Exception ("Cannot find corresponding source field for " + sourceColumnName + " in " + this.RelationString (xmlRelation));

			return destColumnName;
		}
		
		private void GenerateDaoFieldEqualityStmt (XmlElement xmlColumn, string separator, ref string initialSeparator, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoFieldEqualityStmt (xmlColumn, separator, ref initialSeparator, outf, ref tabs, null);
		}

		/// <summary>
		/// Writes one "&lt;field&gt; = &lt;value&gt;" clause of a SET or WHERE list. The pending
		/// separator is written first and ends the previous line, so clauses go one per line joined
		/// by " ," or " AND". Relation columns take their value from $&lt;relation&gt;_keyarray
		/// under the source column's name, and other columns from $this-&gt;&lt;field&gt;. The left
		/// side is the lowercased column name, with the prefix and a dot when one is given.
		/// </summary>
		private void GenerateDaoFieldEqualityStmt (XmlElement xmlColumn, string separator, ref string initialSeparator, TextWriter outf, ref string tabs, string columnPrefix)
		{
			string fieldName = this.FieldName (xmlColumn);

			outf.WriteLine (initialSeparator);
	
			string data = null;
			XmlNodeList xrelationEnds = this.RelationsEndSearchGeneralization (xmlColumn);

			if (xrelationEnds.Count > 0 && !this.IsGeneralization (xrelationEnds))
			{
				XmlElement xrelationEnd = (XmlElement) xrelationEnds [0];
				string relationName = this.RelationName (xrelationEnd);
				string destColumnName = this.ForeignKeyCorrespondingStartColumnName (xrelationEnd, xmlColumn);
				data = "$" + relationName + "_keyarray ['" + destColumnName + "']";
			}
			else
				data = "$this->" + fieldName;
			
			string defaultValue = this.GetDefaultValue (xmlColumn);
			string paramAdapterMethodName = this.DbParamAdapterMethodName (xmlColumn);
			
			if (defaultValue != null && defaultValue.Length > 0)
				data = data + ", $this->datasource->" + paramAdapterMethodName + "(" + defaultValue + ")";
			
			// For example, key ID with prefix a gives a.id =
			// '.$this->datasource->param_integer($this->id).'.
			outf.Write (tabs + (columnPrefix != null ? columnPrefix + '.' : string.Empty) + fieldName + " = '.$this->datasource->" + paramAdapterMethodName + "(" + data + ").'");
			
			initialSeparator = " " + separator;
		}

		/// <summary>
		/// Emits select_fields, then select. The select query reads the row from this table joined
		/// with each ancestor table on the key column names, with aliases a, b, c going upward, and
		/// hands the row to select_fields.
		/// </summary>
		private void GenerateDaoSelectMySQL (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoSelectFields (xmlTable, outf, ref tabs);
			
			string tablename = this.TableName (xmlTable);

			outf.WriteLine (tabs + "function select ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			
			this.GenerateDaoKeyArrayVariables (xmlTable, true, outf, ref tabs);
			StringBuilder buffer = new StringBuilder ("SELECT * FROM " + tablename + " AS a");

			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);
			int joinCount = 0;

			// Each ancestor adds the next alias letter: a table T with parent P and grandparent G
			// gives FROM T AS a, P AS b, G AS c.
			while (xgeneralizingTable != null)
			{
				joinCount++;
				string xgeneralizingTableName = this.TableName (xgeneralizingTable);
				buffer.Append (", " + xgeneralizingTableName + " AS " + ((char) ('a' + joinCount)));
				xgeneralizingTable = this.GeneralizingTable (xgeneralizingTable);
			}

			int total = joinCount;

			joinCount = 0;
			string separator = " WHERE ";

			XmlNodeList xcolumns = this.PrimaryKeyColumns (xmlTable);

			// The join conditions require every ancestor to use this table's key column names.
			// With two ancestors and key ID this gives WHERE a.ID = b.ID AND a.ID = c.ID, followed
			// by AND and the key match.
			while (joinCount++ < total)
			{
				foreach (XmlElement xcolumn in xcolumns)
				{
					string columnName = this.ColumnName (xcolumn);
					buffer.Append (separator + "a." + columnName + " = " + ((char) ('a' + joinCount)) + "." + columnName);
					separator = " AND ";
				}
			}

			// Appends " WHERE " when there are no ancestors, or " AND " after the join conditions,
			// before the key equality clauses.
			buffer.Append (separator);
			outf.Write (tabs + "$query = '" + buffer);
			this.IncreaseTabs (ref tabs);


			string initialSeparator = string.Empty;
			foreach (XmlElement xcolumn in xcolumns)
				this.GenerateDaoFieldEqualityStmt (xcolumn, "AND", ref initialSeparator, outf, ref tabs, "a");
			outf.WriteLine (tabs);

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "';");
			outf.WriteLine (tabs);

			this.GenerateDaoSelectExecuteMySQL (xmlTable, outf, ref tabs);
			
			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// Emits the run-and-fetch block: it triggers 'not found.' when no row comes back and
		/// otherwise passes the row to select_fields, freeing the result on both paths.
		/// </summary>
		private void GenerateDaoSelectExecuteMySQL (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			this.GenerateDaoExecuteQuery (outf, ref tabs);
			outf.WriteLine (tabs + "else");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);

			if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
				outf.WriteLine (tabs + "$array = & mysql_fetch_assoc ($result);");
			else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
				outf.WriteLine (tabs + "$array = & odbc_fetch_array ($result);");
			
			outf.WriteLine (tabs + "if (!$array)");
			outf.WriteLine (tabs + "{");
			
			this.IncreaseTabs (ref tabs);
			
			if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
				outf.WriteLine (tabs + "mysql_free_result ($result);");
			else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
				outf.WriteLine (tabs + "odbc_free_result ($result);");
			
			outf.WriteLine (tabs + "trigger_error ('not found.', E_USER_ERROR);");
			
			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
			outf.WriteLine (tabs + "else");
			outf.WriteLine (tabs + "{");
			
			this.IncreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "$this->select_fields ($array);");
			
			if (this.dbType.ToLower () == DBTYPE_MYSQL.ToLower ())
				outf.WriteLine (tabs + "mysql_free_result ($result);");
			else if (this.dbType.ToLower () == DBTYPE_ODBC.ToLower ())			
				outf.WriteLine (tabs + "odbc_free_result ($result);");			
			
			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
			
			this.DecreaseTabs (ref tabs);
			
			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// Emits select_fields. For a subtype it first calls the parent's select_fields. It then
		/// loads the non-key columns from a fetched row through the result_ adapters, and sets the
		/// key array of every non-generalization relation that ends at a non-key column.
		/// </summary>
		private void GenerateDaoSelectFields (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			string tablename = this.TableName (xmlTable);

			outf.WriteLine (tabs + "function select_fields (& $array)");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			
			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);

			if (xgeneralizingTable != null)
			{
				outf.WriteLine (tabs + "parent::select_fields ($array);");
				outf.WriteLine (tabs);
			}

			XmlNodeList xcolumns = this.NonPrimaryKeyColumns (xmlTable);

			foreach (XmlElement xcolumn in xcolumns)
			{
				string columnName = this.ColumnName (xcolumn);
				string fieldName = this.FieldName (xcolumn);
				string resultAdapterMethodName = this.DbResultAdapterMethodName (xcolumn);
				XmlNodeList xrelationsEnd = this.RelationsEndSearchGeneralization (xcolumn);

				if (xrelationsEnd.Count == 0)
				{
					outf.WriteLine (tabs + "$this->" + fieldName + " = $this->datasource->" + resultAdapterMethodName + " ($array ['" + columnName + "']);");
				}
			}

			foreach (XmlElement xrelationEnd in this.RelationsEndNotInPrimaryKey (xmlTable))
			{
				if (!this.IsGeneralization (xrelationEnd))
				{
					string relationName = this.RelationName (xrelationEnd);
					outf.WriteLine (tabs + "$" + relationName + "_keyarray = array (");
					this.IncreaseTabs (ref tabs);

					Hashtable destSourceMapping = this.ForeignKeyColumnMapping (xrelationEnd);

					foreach (string destColumnName in destSourceMapping.Keys)
					{
						string sourceColumnName = (string) destSourceMapping [destColumnName];
						XmlElement xsrcColumn = this.ColumnOfName (xmlTable, sourceColumnName);
						string resultAdapterMethodName = this.DbResultAdapterMethodName (xsrcColumn);
						outf.WriteLine (tabs + "'" + destColumnName + "' => $this->datasource->" + resultAdapterMethodName + " ($array ['" + sourceColumnName + "']),");
					}

					this.DecreaseTabs (ref tabs);
					outf.WriteLine (tabs + ");");
					outf.WriteLine (tabs + "$this->set_" + relationName + "_keyarray ($" + relationName + "_keyarray);");
					outf.WriteLine (tabs);
				}
			}

			outf.WriteLine (tabs);

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// Emits delete, which matches on every key column of this table.
		/// </summary>
		private void GenerateDaoDeleteMySQL (XmlElement xmlTable, TextWriter outf, ref string tabs)
		{
			string tableName = this.TableName (xmlTable);

			outf.WriteLine (tabs + "function delete ()");
			outf.WriteLine (tabs + "{");

			this.IncreaseTabs (ref tabs);
			
			this.GenerateDaoKeyArrayVariables (xmlTable, true, outf, ref tabs);
			
			XmlElement xgeneralizingTable = this.GeneralizingTable (xmlTable);

			outf.Write (tabs + "$query = 'DELETE FROM " + tableName + " WHERE");

			this.IncreaseTabs (ref tabs);

			string initialSeparator = string.Empty;
			XmlNodeList xcolumns = this.PrimaryKeyColumns (xmlTable);

			foreach (XmlElement xcolumn in xcolumns)
				this.GenerateDaoFieldEqualityStmt (xcolumn, "AND", ref initialSeparator, outf, ref tabs);

			outf.WriteLine (tabs);

			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "';");
			outf.WriteLine (tabs);

			this.GenerateDaoExecuteQuery (outf, ref tabs);

			// A subtype's own row goes first, so that nothing references its parent row.
			if (xgeneralizingTable != null)
			{
				outf.WriteLine (tabs);
				outf.WriteLine (tabs + "parent::delete ();");
			}
			
			this.DecreaseTabs (ref tabs);

			outf.WriteLine (tabs + "}");
		}

		/// <summary>
		/// Loads the generator through InstanceFactory from an XML file named after the assembly,
		/// points it at the model file given as the first argument and runs the form; with no
		/// argument, args[0] throws.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			string file = typeof (ModelGenerator).Assembly.GetName().Name + ".xml"; 

			InstanceFactory instanceFactory = new InstanceFactory (file);
			ModelGenerator modelGenerator = (ModelGenerator) instanceFactory [typeof (ModelGenerator)][0];
			
			modelGenerator.file = args [0];

			ModelGeneratorForm mgf = new ModelGeneratorForm (modelGenerator);
			Application.Run (mgf);
		}

		/// <summary>
		/// Raises the event with the current count and then increments it, so the first raise
		/// reports 0.
		/// </summary>
		private void OnGenerationStepDone ()
		{
			if (this.GenerationStepDone != null)
				this.GenerationStepDone (this, this.generationStepDoneArgs);

			this.generationStepDoneArgs.count++;
		}

		/// <summary>
		/// The same two values that DbType accepts from the schema.
		/// </summary>
		internal string[] AvailableDatabaseProducts
		{
			get {return new string [] {DBTYPE_MYSQL, DBTYPE_ODBC};}
		}

		public InstanceFactory InstanceFactory {
			get {return instanceFactory;}
			set {instanceFactory = value;}
		}
	}
}
