<?php
	require_once ('?MODEL?/data/?MODEL?_data_odbc.php');

	/*
	The ODBC datasource of the model ?MODEL?: the connection and the calls that differ by database.
	*/
	class ?MODEL?_datasource_odbc extends ?MODEL?_datasource
	{
		function ?MODEL?_datasource_odbc ($dsn, $user, $password, $database)
		{
			$this->link = odbc_connect ($dsn, $user, $password);

			if (!$this->link)
				trigger_error (odbc_errormsg (), E_USER_ERROR);
		}

		function quote ($value) {return "'".str_replace ("'", "''", $value)."'";}
		function execute ($query) {return odbc_exec ($this->link, $query);}
		function error () {return odbc_errormsg ($this->link);}
		function fetch ($result) {return odbc_fetch_array ($result);}
		function free ($result) {odbc_free_result ($result);}
	}
?>
