/*
 * Checks the PHP that generation writes, by driving the main window through Generation and reading
 * the files on disk. The sources are the example shop model, edited by text replacement, and a
 * small inline model whose keys span two columns. Each test generates into a new temporary folder,
 * and the files land in a subfolder that Execute appends to it. Most checks are substring or regex
 * matches on the generated code, often after collapsing whitespace so that the expected text can
 * be written on one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DBDPlugin_ModelGenerator.Tests
{
	public class GenerationTests
	{
		/// <summary>
		/// These are the four tables of the example model; each one yields an entity file and one
		/// data file per database.
		/// </summary>
		private static readonly string[] Tables = {"customer", "purchase", "purchase_line", "vip_customer"};

		private static string GenerateShop (string databaseType)
		{
			string folder = Generation.NewFolder ();
			// This switches the model's database type by replacing its DatabaseType attribute. If
			// that text were absent, the model would silently stay MySQL.
			string model = Generation.ShopWith (folder, "DatabaseType=\"MySQL\"", "DatabaseType=\"" + databaseType + "\"");
			// A successful run leaves "Done: ..." in the outcome, while a failed one leaves the
			// exception message.
			Assert.StartsWith ("Done", Generation.Generate (model, folder, false));
			return Path.Combine (folder, "shop");
		}

		private static void AssertWritten (string output, string db)
		{
			// The expected set is five base files plus two files per table: 5 + 4 × 2 = 13 files.
			// Here db is the lower-case database name used in the file names.
			List<string> expected = new List<string> {"model/shop_model.php", "model/shop_persistent.php", "data/shop_datasource_" + db + ".php", "data/shop_data_" + db + ".php", "data/shop_cal.php"};

			foreach (string table in Tables)
			{
				expected.Add ("model/" + table + ".php");
				expected.Add ("data/" + table + "_data_" + db + ".php");
			}

			List<string> written = new List<string> ();

			foreach (string file in Directory.GetFiles (output, "*", SearchOption.AllDirectories))
			{
				// Each path is made relative by dropping the output folder and its separator, and
				// backslashes are normalized so that the comparison holds on every platform.
				written.Add (file.Substring (output.Length + 1).Replace ('\\', '/'));
				// A ?MODEL?, ?DBTYPE? or ?TABLES? left in any file would mean a template
				// placeholder was not filled in.
				Assert.DoesNotMatch (@"\?(MODEL|DBTYPE|TABLES)\?", File.ReadAllText (file));
			}

			expected.Sort ();
			written.Sort ();
			// Both lists are sorted, so only their contents matter. A missing file fails the
			// comparison, and so does an extra one.
			Assert.Equal (expected, written);
		}

		[Fact]
		public void AMySQLModelGivesEveryTableAndTheBaseFiles ()
		{
			string output = GenerateShop ("MySQL");

			AssertWritten (output, "mysql");
			Assert.Contains ("mysql_query ($query, $this->datasource->link)", File.ReadAllText (Path.Combine (output, "data/customer_data_mysql.php")));
		}

		[Fact]
		public void AnODBCModelGivesTheODBCFiles ()
		{
			string output = GenerateShop ("ODBC");

			AssertWritten (output, "odbc");
			string dao = File.ReadAllText (Path.Combine (output, "data/customer_data_odbc.php"));
			Assert.Contains ("odbc_exec ($this->datasource->link, $query)", dao);
			Assert.DoesNotContain ("mysql_", dao);
		}

		[Fact]
		public void RegenerationKeepsEntitiesAndTheModelUnlessForced ()
		{
			string output = GenerateShop ("MySQL");
			string[] kept = {"model/customer.php", "model/shop_model.php"};
			string[] rewritten = {"data/customer_data_mysql.php", "data/shop_data_mysql.php", "data/shop_cal.php", "model/shop_persistent.php"};
			// This is the edited copy of the model that GenerateShop wrote next to the output.
			string model = Path.Combine (Path.GetDirectoryName (output), "model.xml");

			// The first pass regenerates without force and the second with it, both into the same
			// folder. Every file is marked again before each pass.
			foreach (bool force in new bool[] {false, true})
			{
				foreach (string file in kept)
					File.WriteAllText (Path.Combine (output, file), "edited");
				foreach (string file in rewritten)
					File.WriteAllText (Path.Combine (output, file), "edited");

				// The parent folder is passed because Execute appends the model's subfolder
				// itself.
				Assert.StartsWith ("Done", Generation.Generate (model, Path.GetDirectoryName (output), force));

				foreach (string file in kept)
					Assert.Equal (!force, File.ReadAllText (Path.Combine (output, file)) == "edited");
				foreach (string file in rewritten)
					Assert.NotEqual ("edited", File.ReadAllText (Path.Combine (output, file)));
			}
		}

		/// <summary>
		/// Every member, class and constant that the generated PHP (and the base files themselves)
		/// use is defined in the generated or the base files.
		/// </summary>
		[Theory]
		[InlineData ("MySQL")]
		[InlineData ("ODBC")]
		public void TheBaseFilesDefineWhatTheGeneratedCodeUses (string databaseType)
		{
			string output = GenerateShop (databaseType);
			string code = String.Empty;

			foreach (string file in Directory.GetFiles (output, "*.php", SearchOption.AllDirectories))
				code += File.ReadAllText (file) + "\n";

			HashSet<string> defined = new HashSet<string> ();

			// Only one alternative matches at a time, so concatenating the four groups yields the
			// single defined name. The pattern covers functions (including by-reference ones), var
			// properties, classes and define constants.
			foreach (Match match in Regex.Matches (code, @"function\s+&?\s*(\w+)|var\s+\$(\w+)|class\s+(\w+)|define\s*\('(\w+)'"))
				defined.Add (match.Groups [1].Value + match.Groups [2].Value + match.Groups [3].Value + match.Groups [4].Value);

			// The used names are members after ->, classes after new or extends, and shop_RT_
			// constants. Each one must appear in the defined set built above.
			foreach (Match match in Regex.Matches (code, @"->\s*(\w+)|\bnew\s+(\w+)\s*\(|\bextends\s+(\w+)|\b(shop_RT_\w+)"))
			{
				string used = match.Groups [1].Value + match.Groups [2].Value + match.Groups [3].Value + match.Groups [4].Value;
				Assert.True (defined.Contains (used), used + " is used but not defined");
			}
		}

		/// <summary>
		/// In this model, pair has a two-column key. Relation special (Kind 4) makes special_pair a
		/// subtype, owner (Kind 2) points item's P1 and P2 at pair, and whole (Kind 1) puts pair's
		/// K1 and K2 into part's three-column key.
		/// </summary>
		private const string TwoColumnKeyModel = @"<DBMODEL><SETTINGS><GLOBALSETTINGS ModelName=""Keys"" DatabaseType=""MySQL"" />
<DATATYPES><DATATYPE ID=""5"" TypeName=""INTEGER"" /></DATATYPES></SETTINGS><METADATA><TABLES>
<TABLE ID=""1"" Tablename=""pair""><COLUMNS>
<COLUMN ColName=""K1"" PrimaryKey=""1"" idDatatype=""5"" /><COLUMN ColName=""K2"" PrimaryKey=""1"" idDatatype=""5"" />
</COLUMNS><RELATIONS_START><RELATION_START ID=""10"" /><RELATION_START ID=""11"" /><RELATION_START ID=""12"" /></RELATIONS_START></TABLE>
<TABLE ID=""2"" Tablename=""special_pair""><COLUMNS>
<COLUMN ColName=""K1"" PrimaryKey=""1"" idDatatype=""5"" /><COLUMN ColName=""K2"" PrimaryKey=""1"" idDatatype=""5"" />
</COLUMNS><RELATIONS_END><RELATION_END ID=""10"" /></RELATIONS_END></TABLE>
<TABLE ID=""3"" Tablename=""item""><COLUMNS>
<COLUMN ColName=""ID"" PrimaryKey=""1"" idDatatype=""5"" /><COLUMN ColName=""P1"" PrimaryKey=""0"" idDatatype=""5"" /><COLUMN ColName=""P2"" PrimaryKey=""0"" idDatatype=""5"" />
</COLUMNS><RELATIONS_END><RELATION_END ID=""11"" /></RELATIONS_END></TABLE>
<TABLE ID=""4"" Tablename=""part""><COLUMNS>
<COLUMN ColName=""K1"" PrimaryKey=""1"" idDatatype=""5"" /><COLUMN ColName=""K2"" PrimaryKey=""1"" idDatatype=""5"" /><COLUMN ColName=""NO"" PrimaryKey=""1"" idDatatype=""5"" />
</COLUMNS><RELATIONS_END><RELATION_END ID=""12"" /></RELATIONS_END></TABLE></TABLES><RELATIONS>
<RELATION ID=""10"" RelationName=""special"" Kind=""4"" SrcTable=""1"" DestTable=""2"" FKFields=""K1=K1\nK2=K2\n"" />
<RELATION ID=""11"" RelationName=""owner"" Kind=""2"" SrcTable=""1"" DestTable=""3"" FKFields=""K1=P1\nK2=P2\n"" />
<RELATION ID=""12"" RelationName=""whole"" Kind=""1"" SrcTable=""1"" DestTable=""4"" FKFields=""K1=K1\nK2=K2\n"" />
</RELATIONS></METADATA></DBMODEL>";

		private static string GenerateTwoColumnKeyModel ()
		{
			string folder = Generation.NewFolder ();
			string model = Path.Combine (folder, "keys.xml");
			File.WriteAllText (model, TwoColumnKeyModel);
			Assert.StartsWith ("Done", Generation.Generate (model, folder, false));
			return Path.Combine (folder, "keys");
		}

		[Fact]
		public void TwoColumnKeyConditionsAreJoinedWithAnd ()
		{
			// Whitespace is collapsed to single spaces so that the expected PHP can be matched
			// regardless of line breaks and indentation.
			string dao = Regex.Replace (File.ReadAllText (Path.Combine (GenerateTwoColumnKeyModel (), "data/pair_data_mysql.php")), @"\s+", " ");

			// The query for pair's item children has one condition per foreign-key column joined
			// with AND, and is ordered by item's own key ID.
			Assert.Contains ("WHERE P1 = '.$this->parent->datasource->param_integer ($this->parent->keyarray ['K1']).' AND P2 = '.$this->parent->datasource->param_integer ($this->parent->keyarray ['K2']).' ORDER BY ID ASC", dao);
			Assert.Contains ("FROM special_pair WHERE K1 = '.$this->datasource->param_integer($keyarray ['K1']).' AND K2 = '.$this->datasource->param_integer($keyarray ['K2']).' ';", dao);
		}

		[Fact]
		public void ARelationOverTwoColumnsIsWrittenOnce ()
		{
			string output = GenerateTwoColumnKeyModel ();
			string item = File.ReadAllText (Path.Combine (output, "model/item.php"));

			// The owner relation spans two columns, yet item must get exactly one getter and one
			// setter for it.
			Assert.Single (Regex.Matches (item, @"function\W+get_owner\b"));
			Assert.Single (Regex.Matches (item, @"function\W+set_owner\b"));
			// part's constructor takes the whole object plus only NO, since K1 and K2 come from
			// the parent.
			Assert.Contains ("function part(& $model, & $whole, $no)", File.ReadAllText (Path.Combine (output, "model/part.php")));
			Assert.Contains ("new part ($this->datasource->model, $whole, $this->no)", File.ReadAllText (Path.Combine (output, "data/part_data_mysql.php")));
		}

		[Fact]
		public void AChildQueryWithNoKeyColumnToSortHasNoOrderBy ()
		{
			string folder = Generation.NewFolder ();
			// Every Kind="4" in the shop model is turned into Kind="0", a one-to-one identifying
			// relation.
			string model = Generation.ShopWith (folder, "Kind=\"4\"", "Kind=\"0\"");
			Assert.StartsWith ("Done", Generation.Generate (model, folder, false));
			string dao = Regex.Replace (File.ReadAllText (Path.Combine (folder, "shop/data/customer_data_mysql.php")), @"\s+", " ");

			// vip_customer's key is just the parent's ID, which leaves no column of its own to
			// sort by, so the query ends without ORDER BY.
			Assert.Contains ("select ID from vip_customer WHERE ID = '.$this->parent->datasource->param_integer ($this->parent->keyarray ['ID']).' ';", dao);
		}

		[Fact]
		public void ASubtypeDeletesItsOwnRowBeforeItsParentRow ()
		{
			string dao = File.ReadAllText (Path.Combine (GenerateShop ("MySQL"), "data/vip_customer_data_mysql.php"));

			// The DELETE must be present (index not -1) and must come no later than the call to
			// the parent's delete.
			Assert.InRange (dao.IndexOf ("DELETE FROM vip_customer"), 0, dao.IndexOf ("parent::delete ()"));
		}

		[Fact]
		public void TheRelationDataGetterReadsTheRelationField ()
		{
			string dao = File.ReadAllText (Path.Combine (GenerateShop ("MySQL"), "data/purchase_data_mysql.php"));

			// The getter must go through the buyer_purchase_rel field and return its parent, or
			// NULL when that field is NULL.
			Assert.Contains ("return $this->buyer_purchase_rel != NULL? $this->buyer_purchase_rel->parent: NULL;", dao);
		}
	}
}
