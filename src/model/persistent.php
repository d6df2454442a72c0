<?php
	/*
	Base of every root entity of the model ?MODEL?: the entity keeps its DAO in data.
	*/
	class ?MODEL?_persistent
	{
		var $model;
		var $data;

		function ?MODEL?_persistent (& $model)
		{
			$this->model = & $model;
		}
	}

	/*
	The entities of a relation's DAOs, in order: items [0], items [1], ...
	*/
	class ?MODEL?_persistent_collection
	{
		var $items = array ();

		function ?MODEL?_persistent_collection (& $data_collection)
		{
			foreach (array_keys ($data_collection) as $index)
				$this->items [] = & $data_collection [$index]->get_persistent ();
		}
	}
?>
