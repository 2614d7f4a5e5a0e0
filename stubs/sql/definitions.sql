-- SQL Server stand-in: the T-SQL built-ins the reports use, as PostgreSQL functions, operators and types,
-- and the helpers the stand-in's rewrites call (tsql_*). Applied at every start, so each is replaceable.
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS dbo;

DO $$ BEGIN
  CREATE DOMAIN datetime AS timestamp;
EXCEPTION WHEN duplicate_object THEN NULL; END $$;
DO $$ BEGIN
  CREATE DOMAIN smalldatetime AS timestamp;
EXCEPTION WHEN duplicate_object THEN NULL; END $$;

-- ISNULL(x, y) and IIF(c, a, b). Written as one expression, so PostgreSQL inlines them and IIF evaluates only
-- the branch it takes, as CASE does.
CREATE OR REPLACE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
  LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION iif(boolean, anycompatible, anycompatible) RETURNS anycompatible
  LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN $1 THEN $2 ELSE $3 END';

-- 'a' + 'b' concatenates; NULL + 'b' is NULL.
DO $$ BEGIN
  CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- = and <> on strings ignore trailing blanks, as SQL Server compares them ('a ' = 'a'). In schema tsql, which
-- the stand-in's sessions search before pg_catalog; a hash class of their own keeps hash joins and IN lists.
CREATE SCHEMA IF NOT EXISTS tsql;
-- PL/pgSQL, as the planner would inline SQL functions and then see no operator to hash on.
CREATE OR REPLACE FUNCTION tsql.text_eq(text, text) RETURNS boolean LANGUAGE plpgsql IMMUTABLE STRICT AS
  'BEGIN RETURN pg_catalog.texteq(pg_catalog.rtrim($1, '' ''), pg_catalog.rtrim($2, '' '')); END';
CREATE OR REPLACE FUNCTION tsql.text_ne(text, text) RETURNS boolean LANGUAGE plpgsql IMMUTABLE STRICT AS
  'BEGIN RETURN pg_catalog.textne(pg_catalog.rtrim($1, '' ''), pg_catalog.rtrim($2, '' '')); END';
CREATE OR REPLACE FUNCTION tsql.text_hash(text) RETURNS integer LANGUAGE plpgsql IMMUTABLE STRICT AS
  'BEGIN RETURN pg_catalog.hashtext(pg_catalog.rtrim($1, '' '')); END';
DO $$ BEGIN
  CREATE OPERATOR tsql.= (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql.text_eq, COMMUTATOR = OPERATOR(tsql.=),
    NEGATOR = OPERATOR(tsql.<>), RESTRICT = eqsel, JOIN = eqjoinsel, HASHES);
  CREATE OPERATOR tsql.<> (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql.text_ne, COMMUTATOR = OPERATOR(tsql.<>),
    NEGATOR = OPERATOR(tsql.=), RESTRICT = neqsel, JOIN = neqjoinsel);
  CREATE OPERATOR CLASS tsql.text_ops FOR TYPE text USING hash AS
    OPERATOR 1 tsql.= (text, text), FUNCTION 1 tsql.text_hash(text);
EXCEPTION WHEN duplicate_function OR duplicate_object THEN NULL; END $$;

-- LEN ignores trailing blanks.
CREATE OR REPLACE FUNCTION len(text) RETURNS integer
  LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1, '' ''))';

CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp
  LANGUAGE sql STABLE AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION sysdatetimeoffset() RETURNS timestamptz
  LANGUAGE sql STABLE AS 'SELECT now()';
-- The time at an offset such as '+05:30', as the wall-clock time there (PostgreSQL has no type that keeps
-- the offset). A datetime is taken as being at +00:00.
CREATE OR REPLACE FUNCTION switchoffset(timestamptz, text) RETURNS timestamp
  LANGUAGE sql STABLE AS 'SELECT ($1 AT TIME ZONE ''UTC'') + $2::interval';
CREATE OR REPLACE FUNCTION switchoffset(timestamp, text) RETURNS timestamp
  LANGUAGE sql IMMUTABLE AS 'SELECT $1 + $2::interval';

CREATE OR REPLACE FUNCTION eomonth(timestamp, integer DEFAULT 0) RETURNS date
  LANGUAGE sql IMMUTABLE AS
  'SELECT (date_trunc(''month'', $1) + make_interval(months => $2 + 1) - interval ''1 day'')::date';
CREATE OR REPLACE FUNCTION eomonth(text, integer DEFAULT 0) RETURNS date
  LANGUAGE sql STABLE AS 'SELECT eomonth($1::timestamp, $2)';

-- STUFF(s, start, length, insert); NULL when start is outside s, as in SQL Server.
CREATE OR REPLACE FUNCTION stuff(text, integer, integer, text) RETURNS text
  LANGUAGE sql IMMUTABLE AS
  'SELECT CASE WHEN $2 < 1 OR $2 > length($1) OR $3 < 0 THEN NULL
          ELSE left($1, $2 - 1) || $4 || substr($1, $2 + $3) END';

-- FORMAT(date, '.NET custom format'), e.g. 'MM', 'MMM yyyy', 'dd/MM/yyyy HH:mm'.
CREATE OR REPLACE FUNCTION format(timestamp, text, text DEFAULT NULL) RETURNS text
  LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE
  f text := $2; i integer := 1; c text; n integer; pat text := '';
BEGIN
  WHILE i <= length(f) LOOP
    c := substr(f, i, 1);
    n := 1;
    WHILE i + n <= length(f) AND substr(f, i + n, 1) = c LOOP n := n + 1; END LOOP;
    IF c = '''' OR c = '"' THEN
      n := strpos(substr(f, i + 1), c);
      IF n = 0 THEN n := length(f) - i + 1; END IF;
      pat := pat || '"' || replace(substr(f, i + 1, n - 1), '"', '\"') || '"';
      n := n + 1;
    ELSIF c = '\' THEN
      pat := pat || '"' || replace(substr(f, i + 1, 1), '"', '\"') || '"';
      n := 2;
    ELSIF c IN ('d', 'M', 'y', 'H', 'h', 'm', 's', 'f', 't') THEN
      pat := pat || CASE
        WHEN c = 'd' THEN (ARRAY['FMDD', 'DD', 'Dy', 'FMDay'])[least(n, 4)]
        WHEN c = 'M' THEN (ARRAY['FMMM', 'MM', 'Mon', 'FMMonth'])[least(n, 4)]
        WHEN c = 'y' THEN CASE WHEN n <= 2 THEN 'YY' WHEN n = 3 THEN 'FMYYYY' ELSE 'YYYY' END
        WHEN c = 'H' THEN CASE WHEN n = 1 THEN 'FMHH24' ELSE 'HH24' END
        WHEN c = 'h' THEN CASE WHEN n = 1 THEN 'FMHH12' ELSE 'HH12' END
        WHEN c = 'm' THEN CASE WHEN n = 1 THEN 'FMMI' ELSE 'MI' END
        WHEN c = 's' THEN CASE WHEN n = 1 THEN 'FMSS' ELSE 'SS' END
        WHEN c = 'f' THEN 'FF' || least(n, 6)
        ELSE 'AM' END;
    ELSE
      pat := pat || '"' || replace(repeat(c, n), '"', '\"') || '"';
    END IF;
    i := i + n;
  END LOOP;
  RETURN to_char($1, pat);
END $$;

-- master.dbo.spt_values as the reports use it: type 'P' numbers 0..2047.
CREATE OR REPLACE VIEW spt_values AS
  SELECT NULL::varchar(35) AS name, n AS number, 'P'::varchar(3) AS type, NULL::integer AS low,
         NULL::integer AS high, 0 AS status
  FROM generate_series(0, 2047) AS n;

-- Helpers of the stand-in's rewrites.

-- A date argument of DATEADD/DATEDIFF/DATEPART/DATENAME: a datetime, a date string, or days since 1900-01-01.
CREATE OR REPLACE FUNCTION tsql_dt(timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT $1';
CREATE OR REPLACE FUNCTION tsql_dt(timestamptz) RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT $1::timestamp';
CREATE OR REPLACE FUNCTION tsql_dt(date) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT $1::timestamp';
CREATE OR REPLACE FUNCTION tsql_dt(text) RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT $1::timestamp';
CREATE OR REPLACE FUNCTION tsql_dt(integer) RETURNS timestamp
  LANGUAGE sql IMMUTABLE AS 'SELECT timestamp ''1900-01-01'' + $1 * interval ''1 day''';

-- DATEADD(part, n, date); the stand-in passes the part as a string ('day', 'month', ...).
CREATE OR REPLACE FUNCTION dateadd(text, double precision, timestamp) RETURNS timestamp
  LANGUAGE sql IMMUTABLE AS $$
  SELECT $3 + CASE $1
    WHEN 'year' THEN make_interval(years => trunc($2)::int)
    WHEN 'quarter' THEN make_interval(months => 3 * trunc($2)::int)
    WHEN 'month' THEN make_interval(months => trunc($2)::int)
    WHEN 'week' THEN make_interval(days => 7 * trunc($2)::int)
    WHEN 'hour' THEN make_interval(hours => trunc($2)::int)
    WHEN 'minute' THEN make_interval(mins => trunc($2)::int)
    WHEN 'second' THEN make_interval(secs => trunc($2))
    WHEN 'millisecond' THEN make_interval(secs => trunc($2) / 1000)
    ELSE make_interval(days => trunc($2)::int) END
$$;

-- DATEDIFF(part, a, b): the number of part boundaries crossed from a to b.
CREATE OR REPLACE FUNCTION datediff(text, timestamp, timestamp) RETURNS integer
  LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE $1
    WHEN 'year' THEN extract(year FROM $3) - extract(year FROM $2)
    WHEN 'quarter' THEN (extract(year FROM $3) * 4 + extract(quarter FROM $3)) - (extract(year FROM $2) * 4 + extract(quarter FROM $2))
    WHEN 'month' THEN (extract(year FROM $3) * 12 + extract(month FROM $3)) - (extract(year FROM $2) * 12 + extract(month FROM $2))
    WHEN 'week' THEN (($3::date - extract(dow FROM $3)::int) - ($2::date - extract(dow FROM $2)::int)) / 7
    WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', $3)) - extract(epoch FROM date_trunc('hour', $2))) / 3600
    WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', $3)) - extract(epoch FROM date_trunc('minute', $2))) / 60
    WHEN 'second' THEN extract(epoch FROM date_trunc('second', $3)) - extract(epoch FROM date_trunc('second', $2))
    WHEN 'millisecond' THEN trunc((extract(epoch FROM $3) - extract(epoch FROM $2)) * 1000)
    ELSE $3::date - $2::date END::integer
$$;

-- DATEPART(part, date) as a number (weeks start on Sunday, weekday 1 = Sunday: us_english).
CREATE OR REPLACE FUNCTION datepart(text, timestamp) RETURNS integer
  LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE $1
    WHEN 'year' THEN extract(year FROM $2)
    WHEN 'quarter' THEN extract(quarter FROM $2)
    WHEN 'month' THEN extract(month FROM $2)
    WHEN 'dayofyear' THEN extract(doy FROM $2)
    WHEN 'week' THEN (extract(doy FROM $2) + extract(dow FROM date_trunc('year', $2)) - 1)::int / 7 + 1
    WHEN 'weekday' THEN extract(dow FROM $2) + 1
    WHEN 'hour' THEN extract(hour FROM $2)
    WHEN 'minute' THEN extract(minute FROM $2)
    WHEN 'second' THEN trunc(extract(second FROM $2))
    WHEN 'millisecond' THEN trunc(extract(milliseconds FROM $2)) - trunc(extract(second FROM $2)) * 1000
    ELSE extract(day FROM $2) END::integer
$$;

-- DATENAME(part, date): month and weekday names, other parts as numbers.
CREATE OR REPLACE FUNCTION datename(text, timestamp) RETURNS text
  LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE $1 WHEN 'month' THEN to_char($2, 'FMMonth') WHEN 'weekday' THEN to_char($2, 'FMDay')
    ELSE datepart($1, $2)::text END
$$;

-- CONVERT(VARCHAR, x, style) / CAST(x AS VARCHAR): dates in the style's layout, other values as text.
CREATE OR REPLACE FUNCTION tsql_str(timestamp, integer) RETURNS text
  LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE $2
    WHEN 1 THEN to_char($1, 'MM/DD/YY')        WHEN 101 THEN to_char($1, 'MM/DD/YYYY')
    WHEN 2 THEN to_char($1, 'YY.MM.DD')        WHEN 102 THEN to_char($1, 'YYYY.MM.DD')
    WHEN 3 THEN to_char($1, 'DD/MM/YY')        WHEN 103 THEN to_char($1, 'DD/MM/YYYY')
    WHEN 4 THEN to_char($1, 'DD.MM.YY')        WHEN 104 THEN to_char($1, 'DD.MM.YYYY')
    WHEN 5 THEN to_char($1, 'DD-MM-YY')        WHEN 105 THEN to_char($1, 'DD-MM-YYYY')
    WHEN 6 THEN to_char($1, 'DD Mon YY')       WHEN 106 THEN to_char($1, 'DD Mon YYYY')
    WHEN 7 THEN to_char($1, 'Mon DD, YY')      WHEN 107 THEN to_char($1, 'Mon DD, YYYY')
    WHEN 8 THEN to_char($1, 'HH24:MI:SS')      WHEN 108 THEN to_char($1, 'HH24:MI:SS')
    WHEN 10 THEN to_char($1, 'MM-DD-YY')       WHEN 110 THEN to_char($1, 'MM-DD-YYYY')
    WHEN 11 THEN to_char($1, 'YY/MM/DD')       WHEN 111 THEN to_char($1, 'YYYY/MM/DD')
    WHEN 12 THEN to_char($1, 'YYMMDD')         WHEN 112 THEN to_char($1, 'YYYYMMDD')
    WHEN 13 THEN to_char($1, 'DD Mon YYYY HH24:MI:SS:MS') WHEN 113 THEN to_char($1, 'DD Mon YYYY HH24:MI:SS:MS')
    WHEN 14 THEN to_char($1, 'HH24:MI:SS:MS')  WHEN 114 THEN to_char($1, 'HH24:MI:SS:MS')
    WHEN 20 THEN to_char($1, 'YYYY-MM-DD HH24:MI:SS') WHEN 120 THEN to_char($1, 'YYYY-MM-DD HH24:MI:SS')
    WHEN 21 THEN to_char($1, 'YYYY-MM-DD HH24:MI:SS.MS') WHEN 121 THEN to_char($1, 'YYYY-MM-DD HH24:MI:SS.MS')
    WHEN 23 THEN to_char($1, 'YYYY-MM-DD')
    WHEN 126 THEN to_char($1, 'YYYY-MM-DD"T"HH24:MI:SS') || CASE WHEN extract(milliseconds FROM $1)::int % 1000 = 0
      THEN '' ELSE to_char($1, '.MS') END
    WHEN 9 THEN to_char($1, 'Mon ') || lpad(to_char($1, 'FMDD'), 2) || to_char($1, ' YYYY ') ||
      lpad(to_char($1, 'FMHH12'), 2) || to_char($1, ':MI:SS:MSAM')
    WHEN 109 THEN to_char($1, 'Mon ') || lpad(to_char($1, 'FMDD'), 2) || to_char($1, ' YYYY ') ||
      lpad(to_char($1, 'FMHH12'), 2) || to_char($1, ':MI:SS:MSAM')
    ELSE to_char($1, 'Mon ') || lpad(to_char($1, 'FMDD'), 2) || to_char($1, ' YYYY ') ||
      lpad(to_char($1, 'FMHH12'), 2) || to_char($1, ':MIAM') END
$$;
CREATE OR REPLACE FUNCTION tsql_str(timestamptz, integer) RETURNS text
  LANGUAGE sql STABLE AS 'SELECT tsql_str($1::timestamp, $2)';
-- A date has no time part: a style with a time gives the date alone.
CREATE OR REPLACE FUNCTION tsql_str(date, integer) RETURNS text
  LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN $2 IN (0, 100) THEN to_char($1, 'YYYY-MM-DD')
    ELSE regexp_replace(tsql_str($1::timestamp, $2), '[ T] ?\d{1,2}:\d\d.*$', '') END
$$;
CREATE OR REPLACE FUNCTION tsql_str(text, integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1';
CREATE OR REPLACE FUNCTION tsql_str(numeric, integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';
CREATE OR REPLACE FUNCTION tsql_str(double precision, integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';
CREATE OR REPLACE FUNCTION tsql_str(bigint, integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';
CREATE OR REPLACE FUNCTION tsql_str(integer, integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';
CREATE OR REPLACE FUNCTION tsql_str(boolean, integer) RETURNS text
  LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN $1 THEN ''1'' ELSE ''0'' END';

-- CONVERT(DATETIME, x, style): day-first styles (3, 4, 5, 103, 104, 105) read dd/mm/yyyy, others as
-- PostgreSQL reads a date (month first).
CREATE OR REPLACE FUNCTION tsql_datetime(text, integer) RETURNS timestamp
  LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN $2 IN (3, 4, 5, 103, 104, 105)
    THEN regexp_replace(trim($1), '^(\d{1,2})[/.-](\d{1,2})[/.-](\d{2,4})', '\3-\2-\1')::timestamp
    ELSE trim($1)::timestamp END
$$;
CREATE OR REPLACE FUNCTION tsql_datetime(timestamp, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT $1';
CREATE OR REPLACE FUNCTION tsql_datetime(timestamptz, integer) RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT $1::timestamp';
CREATE OR REPLACE FUNCTION tsql_datetime(date, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT $1::timestamp';

-- CAST(x AS INTEGER) truncates toward zero (PostgreSQL rounds).
CREATE OR REPLACE FUNCTION tsql_int(numeric) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT trunc($1)::integer';
CREATE OR REPLACE FUNCTION tsql_int(double precision) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT trunc($1)::integer';
CREATE OR REPLACE FUNCTION tsql_int(integer) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT $1';
CREATE OR REPLACE FUNCTION tsql_int(bigint) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT $1::integer';
CREATE OR REPLACE FUNCTION tsql_int(text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT trim($1)::integer';
CREATE OR REPLACE FUNCTION tsql_int(boolean) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT $1::integer';

-- A value of FOR XML PATH('') output: text with &, < and > escaped.
CREATE OR REPLACE FUNCTION tsql_xml(text) RETURNS text
  LANGUAGE sql IMMUTABLE AS 'SELECT replace(replace(replace($1, ''&'', ''&amp;''), ''<'', ''&lt;''), ''>'', ''&gt;'')';
