<?php
	/*
	Date and time handling that the datasources of both database types share: one form for
	dates ('Y-m-d'), times ('H:i:s') and datetimes ('Y-m-d H:i:s'), so that keys built from input
	and from query rows compare equal. NULL and '' give NULL.
	*/
	function ?MODEL?_cal ($value, $format)
	{
		if (is_null ($value) || $value === '')
			return NULL;

		return date ($format, strtotime ($value));
	}
?>
