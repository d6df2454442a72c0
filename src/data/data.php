<?php
	/*
	Base classes of the data layer, the same for every database type: this file is copied as
	?MODEL?_data_mysql.php and as ?MODEL?_data_odbc.php. ?MODEL?_datasource holds what the
	datasources share; ?MODEL?_datasource_?DBTYPE? adds the connection and the database calls.
	*/
	require_once ('?MODEL?/data/?MODEL?_cal.php');
	require_once ('?MODEL?/model/?MODEL?_persistent.php');

	define ('?MODEL?_RT_11_ID', 0);
	define ('?MODEL?_RT_1N_ID', 1);
	define ('?MODEL?_RT_1N_NONID', 2);
	define ('?MODEL?_RT_11_NONID', 5);

	class ?MODEL?_datasource
	{
		var $link;
		var $model;
		var $datas = array ();
		var $tracing = false;
		var $query_count = 0;
		var $query_time = 0;

		function data_class ($entity)
		{
			$entity = strtolower ($entity);
			require_once ('?MODEL?/data/'.$entity.'_data_?DBTYPE?.php');
			return $entity.'_data_?DBTYPE?';
		}

		// A DAO of the entity with no row, for what does not depend on one.
		function & keyless_data ($entity)
		{
			$null = NULL;
			$class = $this->data_class ($entity);
			$data = & new $class ($this, $null, $null);
			return $data;
		}

		function root_entity ($entity)
		{
			$class = $this->data_class ($entity);

			while (get_parent_class ($class) != '?MODEL?_data_?DBTYPE?')
				$class = get_parent_class ($class);

			return substr ($class, 0, - strlen ('_data_?DBTYPE?'));
		}

		function key ($entity, $keyarray)
		{
			return $entity.':'.implode (':', (array) $keyarray);
		}

		function handle (& $persistent, & $keyarray)
		{
			$entity = get_class ($persistent);
			$key = $this->key ($this->root_entity ($entity), $keyarray);

			if (isset ($this->datas [$key]))
				$data = & $this->datas [$key];
			else
			{
				// A key with a NULL is an auto-increment key: the DAO constructor inserts the row.
				$inserted = $this->array_contains_null ($keyarray);
				$class = $this->data_class ($entity);
				$data = & new $class ($this, $persistent, $keyarray);

				if (!$inserted)
					$data->insert ();

				$this->datas [$data->key] = & $data;
			}

			$persistent->data = & $data;
		}

		function & get_data ($entity, & $keyarray, & $data_helper)
		{
			$key = $this->key ($this->root_entity ($entity), $keyarray);

			if (!isset ($this->datas [$key]))
			{
				$null = NULL;
				$subtype = strtolower ($entity);

				do
				{
					$entity = $subtype;
					$probe = & $this->keyless_data ($entity);
					$subtype = strtolower ($probe->persistent_subtype ($keyarray));
				}
				while ($subtype != $entity);

				$class = $this->data_class ($entity);
				$this->datas [$key] = & new $class ($this, $null, $keyarray);

				// A row that the caller has fetched already fills the DAO without a query.
				if (is_array ($data_helper))
					$this->datas [$key]->select_fields ($data_helper);
				else
					$this->datas [$key]->select ();
			}

			return $this->datas [$key];
		}

		function & query_unwrapped_data ($entity, $query)
		{
			$null = NULL;
			$reader = & $this->keyless_data ($entity);
			$datas = array ();

			$time = $this->get_time ();
			$result = $this->execute ($query);
			$this->record_query_time ($query, $time);

			if (!$result)
				trigger_error ($this->error ()."\n".$query, E_USER_ERROR);

			while ($row = $this->fetch ($result))
			{
				$keyarray = $reader->keyarray_from_query ($row);
				$datas [] = & $this->get_data ($entity, $keyarray, $null);
			}

			$this->free ($result);
			return $datas;
		}

		function export ($filename)
		{
			$file = gzopen ($filename, 'w9');

			foreach (array (?TABLES?) as $entity)
			{
				$data = & $this->keyless_data ($entity);
				$data->export ($file);
			}

			gzclose ($file);
		}

		function array_contains_null ($array)
		{
			foreach ($array as $value)
				if (is_null ($value))
					return true;

			return false;
		}

		function get_time ()
		{
			list ($usec, $sec) = explode (' ', microtime ());
			return (float) $usec + (float) $sec;
		}

		function record_query_time ($query, $time)
		{
			$this->query_count++;
			$this->query_time += $this->get_time () - $time;
		}

		function trace (& $object, $query)
		{
			if ($this->tracing)
				error_log (get_class ($object).': '.$query);
		}

		function normalize_date ($value)
		{
			return ?MODEL?_cal ($value, 'Y-m-d');
		}

		function normalize_time ($value)
		{
			return ?MODEL?_cal ($value, 'H:i:s');
		}

		function param ($value, $default, $literal)
		{
			if (!is_null ($value))
				return $literal;

			return is_null ($default) ? 'NULL' : $default;
		}

		function param_integer ($value, $default = NULL) {return $this->param ($value, $default, (string) intval ($value));}
		function param_float ($value, $default = NULL) {return $this->param ($value, $default, (string) floatval ($value));}
		function param_boolean ($value, $default = NULL) {return $this->param ($value, $default, $value ? '1' : '0');}
		function param_string ($value, $default = NULL) {return $this->param ($value, $default, $this->quote ($value));}
		function param_date ($value, $default = NULL) {return $this->param ($value, $default, $this->quote ($this->normalize_date ($value)));}
		function param_time ($value, $default = NULL) {return $this->param ($value, $default, $this->quote ($this->normalize_time ($value)));}
		function param_datetime ($value, $default = NULL) {return $this->param ($value, $default, $this->quote (?MODEL?_cal ($value, 'Y-m-d H:i:s')));}
		function param_timestamp ($value, $default = NULL) {return $this->param_datetime ($value, $default);}

		function result_integer ($value) {return is_null ($value) ? NULL : intval ($value);}
		function result_float ($value) {return is_null ($value) ? NULL : floatval ($value);}
		function result_boolean ($value) {return is_null ($value) ? NULL : (bool) $value;}
		function result_string ($value) {return $value;}
		function result_date ($value) {return $this->normalize_date ($value);}
		function result_time ($value) {return $this->normalize_time ($value);}
		function result_datetime ($value) {return ?MODEL?_cal ($value, 'Y-m-d H:i:s');}
		function result_timestamp ($value) {return $this->result_datetime ($value);}
	}

	class ?MODEL?_data_?DBTYPE?
	{
		var $datasource;
		var $persistent;
		var $keyarray;
		var $key;
		var $relations = array ();

		function ?MODEL?_data_?DBTYPE? (& $datasource, $entity, & $persistent, & $keyarray)
		{
			$this->datasource = & $datasource;
			$this->persistent = & $persistent;

			// A new object of an auto-increment table gets its key from the insert of its row.
			if (!is_null ($persistent) && $datasource->array_contains_null ($keyarray))
				$this->keyarray = $this->insert ();
			else
				$this->keyarray = $keyarray;

			$this->key = $datasource->key ($entity, $this->keyarray);
		}

		function set_dirty ()
		{
			$this->update ();
		}

		function & get_persistent ()
		{
			if (is_null ($this->persistent))
				$this->create_persistent ();

			return $this->persistent;
		}
	}

	class ?MODEL?_relation_?DBTYPE?
	{
		var $name;
		var $parent;
		var $kind;
		var $owner;

		function ?MODEL?_relation_?DBTYPE? ($name, & $parent, $kind, $owner)
		{
			$this->name = $name;
			$this->parent = & $parent;
			$this->kind = $kind;
			$this->owner = $owner;
		}

		function & get_children ()
		{
			$children = & $this->find_children ();
			return $children;
		}
	}
?>
