<?php
	require_once ('?MODEL?/data/?MODEL?_datasource_?DBTYPE?.php');

	/*
	The model ?MODEL?: set the connection below. Generation keeps this file unless Force is set.
	Create it by reference: $model = & new ?MODEL?_model ();
	*/
	class ?MODEL?_model
	{
		var $datasource;

		// mysql: server, user, password and database; odbc: the DSN as server, user and password.
		var $server = 'localhost';
		var $user = '?MODEL?';
		var $password = '';
		var $database = '?MODEL?';

		function ?MODEL?_model ()
		{
			$this->datasource = & new ?MODEL?_datasource_?DBTYPE? ($this->server, $this->user, $this->password, $this->database);
			$this->datasource->model = & $this;
		}

		// Writes every row of the model as INSERT lines into one gzip file.
		function export ($filename)
		{
			$this->datasource->export ($filename);
		}
	}
?>
