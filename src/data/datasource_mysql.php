<?php
	require_once ('?MODEL?/data/?MODEL?_data_mysql.php');

	/*
	The MySQL datasource of the model ?MODEL?: the connection and the calls that differ by database.
	*/
	class ?MODEL?_datasource_mysql extends ?MODEL?_datasource
	{
		function ?MODEL?_datasource_mysql ($server, $user, $password, $database)
		{
			$this->link = mysql_connect ($server, $user, $password, true);

			if (!$this->link || !mysql_select_db ($database, $this->link))
				trigger_error (mysql_error (), E_USER_ERROR);
		}

		function quote ($value) {return "'".mysql_real_escape_string ($value, $this->link)."'";}
		function execute ($query) {return mysql_query ($query, $this->link);}
		function error () {return mysql_error ($this->link);}
		function fetch ($result) {return mysql_fetch_assoc ($result);}
		function free ($result) {mysql_free_result ($result);}
	}
?>
