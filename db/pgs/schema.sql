-- PostgreSQL schema of the back end: the tables, sequences and functions that the library's
-- commands (db/pgs/commands.xml) and the example's model use. Load it into an empty database:
--   psql -d delo -v ON_ERROR_STOP=1 -f db/pgs/schema.sql

-- == database-closed flag (CheckDbClosed reads it through the command IsDBClosed) ==
-- At most one row; no row means the database is open (close level 0).
CREATE TABLE db_close_level (close_level varchar(10) NOT NULL);

-- == sessions and named commands: SetUserIsn, get_seq, getdblock, check_in_web / check_out_web ==
-- SetUserIsn binds the user to the connection as the session setting delo.uisn; Npgsql resets the
-- session (DISCARD ALL) when a connection goes back to the pool, so the binding never outlives it.
-- get_seq takes nextval of the sequence named in asName; getdblock is a transaction-level advisory lock.

-- Object locks (LockHelper): one row per locked object, owned by the session id that took it.
CREATE TABLE web_lock (
  kind      varchar(64)  NOT NULL,
  isn       bigint       NOT NULL,
  sid       varchar(128) NOT NULL,
  isn_user  bigint       NOT NULL,
  lock_date timestamp    NOT NULL DEFAULT now(),
  PRIMARY KEY (kind, isn)
);

-- ares: 1 the lock is this session's (taken now or before), -1 another session holds it (auisn its user).
CREATE PROCEDURE check_in_web(asid varchar, akind varchar, aisn bigint, INOUT auisn bigint, INOUT ares integer)
LANGUAGE plpgsql AS $$
DECLARE
  l web_lock%ROWTYPE;
BEGIN
  INSERT INTO web_lock (kind, isn, sid, isn_user)
  VALUES (akind, aisn, asid, current_setting('delo.uisn')::bigint)
  ON CONFLICT (kind, isn) DO NOTHING;
  SELECT * INTO l FROM web_lock WHERE kind = akind AND isn = aisn;
  auisn := l.isn_user;
  ares := CASE WHEN l.sid = asid THEN 1 ELSE -1 END;
END $$;

-- ares: the number of locks released (0 or 1).
CREATE PROCEDURE check_out_web(asid varchar, akind varchar, aisn bigint, INOUT auisn bigint, INOUT ares integer)
LANGUAGE plpgsql AS $$
BEGIN
  DELETE FROM web_lock WHERE sid = asid AND kind = akind AND isn = aisn;
  GET DIAGNOSTICS ares = ROW_COUNT;
END $$;

-- The example's own rows: a few items to read, and the sequence for their ids.
CREATE SEQUENCE example_seq;
CREATE TABLE example_item (
  id   bigint       PRIMARY KEY,
  kind varchar(40)  NOT NULL,
  name varchar(200) NOT NULL
);
INSERT INTO example_item (id, kind, name) VALUES
  (nextval('example_seq'), 'letter', 'Alpha'),
  (nextval('example_seq'), 'letter', 'Beta'),
  (nextval('example_seq'), 'letter', 'Gamma'),
  (nextval('example_seq'), 'order', 'Delta');

-- == search: the example's search dictionary example/search.xml is over these two tables ==
-- An organisation has many documents (relation DOC, capacity *); a document has one organisation
-- (relation ORG, capacity 1). KIND of a document is the enumeration Incoming:1, Outgoing:2, Internal:3.
CREATE TABLE srch_org (
  isn_org bigint       PRIMARY KEY,
  name    varchar(200) NOT NULL,
  kind    integer      NOT NULL
);
CREATE TABLE srch_doc (
  isn_doc  bigint      PRIMARY KEY,
  isn_org  bigint      REFERENCES srch_org,
  reg_num  varchar(64) NOT NULL,
  reg_date timestamp   NOT NULL,
  pages    integer,
  kind     integer     NOT NULL
);
INSERT INTO srch_org (isn_org, name, kind) VALUES
  (1, 'Alpha Trade', 1),
  (2, 'Beta Agency', 2),
  (3, 'Gamma Works', 1),
  (4, 'O''Hara Trading', 2);
INSERT INTO srch_doc (isn_doc, isn_org, reg_num, reg_date, pages, kind) VALUES
  (101, 1, 'A-1', '2024-01-10 09:00', 3, 1),
  (102, 1, 'A-2', '2024-02-15 10:30', 10, 2),
  (103, 2, 'B-1', '2024-03-20 12:00', 5, 1),
  (104, 2, 'B-2', '2024-05-01 08:15', 7, 3),
  (105, 3, 'C-1', '2023-12-31 17:45', 1, 1),
  (106, NULL, 'X-1', '2024-02-01 11:00', NULL, 3);

-- == entities, Sql.Read and additional fields ==
-- The example's entity model (example/ExampleModel.cs, example/entities.xml): a document EXM_DOC with a key
-- from exm_doc_seq and its items EXM_DOC_ITEM (keys from exm_doc_item_seq), deleted with their document.
CREATE SEQUENCE exm_doc_seq;
CREATE SEQUENCE exm_doc_item_seq;
CREATE TABLE exm_doc (
  isn_doc  bigint       PRIMARY KEY,
  name     varchar(200) NOT NULL,
  doc_date timestamp
);
CREATE TABLE exm_doc_item (
  isn_item bigint       PRIMARY KEY,
  isn_doc  bigint       NOT NULL REFERENCES exm_doc ON DELETE CASCADE,
  ordernum integer      NOT NULL,
  note     varchar(200) NOT NULL
);
INSERT INTO exm_doc (isn_doc, name, doc_date) VALUES
  (nextval('exm_doc_seq'), 'Order No. 1', '2024-03-01'),
  (nextval('exm_doc_seq'), 'Letter to a supplier', '2024-03-05');
INSERT INTO exm_doc_item (isn_item, isn_doc, ordernum, note) VALUES
  (nextval('exm_doc_item_seq'), 1, 1, 'Draft'),
  (nextval('exm_doc_item_seq'), 1, 2, 'Sign'),
  (nextval('exm_doc_item_seq'), 2, 1, 'Send');

-- Additional fields (ArDictionaryManager): the fields of each section, read by dictionary_extention_section
-- (R cards and projects, T rubrics, O organizations, C citizens; data_type string | dt | dec | bool), and the
-- tables of their values, one column per field named exactly as the field (quoted), bool stored as integer.
CREATE TABLE ar_descript (
  section    char(1)     NOT NULL,
  field_name varchar(64) NOT NULL,
  data_type  varchar(10) NOT NULL,
  PRIMARY KEY (section, field_name)
);
INSERT INTO ar_descript (section, field_name, data_type) VALUES
  ('R', 'AR_NOTE', 'string'),
  ('R', 'AR_SUM', 'dec'),
  ('R', 'AR_DATE', 'dt'),
  ('R', 'AR_URGENT', 'bool'),
  ('T', 'AR_NOTE', 'string'),
  ('O', 'AR_NOTE', 'string'),
  ('C', 'AR_NOTE', 'string');
CREATE TABLE ar_rc_value (
  isn_rc      bigint PRIMARY KEY,
  rc_kind     integer,
  "AR_NOTE"   varchar(2000),
  "AR_SUM"    numeric(18,2),
  "AR_DATE"   timestamp,
  "AR_URGENT" integer
);
CREATE TABLE ar_prj_value (
  isn_prj     bigint PRIMARY KEY,
  "AR_NOTE"   varchar(2000),
  "AR_SUM"    numeric(18,2),
  "AR_DATE"   timestamp,
  "AR_URGENT" integer
);
CREATE TABLE ar_rubric_value (isn_ref_rubric bigint PRIMARY KEY, "AR_NOTE" varchar(2000));
CREATE TABLE ar_organiz_value (isn_node bigint PRIMARY KEY, "AR_NOTE" varchar(2000));
CREATE TABLE ar_citizen_value (isn_citizen bigint PRIMARY KEY, "AR_NOTE" varchar(2000));
-- The host tables that the $TableLoad commands join to (and the organisation commands find isn_node in by
-- due), with only the columns that these commands name.
CREATE TABLE doc_rc (isn_doc bigint PRIMARY KEY);
CREATE TABLE ref_rubric (isn_ref_rubric bigint PRIMARY KEY);
CREATE TABLE prj_rc (isn_prj bigint PRIMARY KEY);
CREATE TABLE organiz_cl (isn_node bigint PRIMARY KEY, due varchar(48));
CREATE TABLE citizen (isn_citizen bigint PRIMARY KEY);

-- == search: documents of the example's model (exm_doc above) that the search tests find ==
-- Keys far above exm_doc_seq, dates in 2030, so the model's own rows and tests never meet them.
INSERT INTO exm_doc (isn_doc, name, doc_date) VALUES
  (9001, 'Search sample alpha', '2030-01-15'),
  (9002, 'Search sample beta', '2030-02-20'),
  (9003, 'Search sample gamma', '2031-06-01');

-- == content storage and logo templates ==
-- FileSystemContentsStorage: the folders on the database host. gate_dir is the gate folder that
-- the application shares with the database host (files pass through it by bare name);
-- storage_dir holds the stored files, storage_dir/<content id>. At most one row; with none,
-- StorageFileSystemFilename gives no path.
CREATE TABLE storage_filesystem_cfg (
  gate_dir    varchar(1024) NOT NULL,
  storage_dir varchar(1024) NOT NULL
);

-- Quotes text as one word for /bin/sh.
CREATE FUNCTION briraria_shell_quote(s varchar) RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$ SELECT '''' || replace(s, '''', '''\''''') || '''' $$;

-- Runs a shell command on the database host as the server's OS user (COPY TO PROGRAM: superuser or
-- pg_execute_server_program); new files are readable by all; a non-zero exit raises an error.
CREATE FUNCTION briraria_shell(acmd varchar) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
  EXECUTE format('COPY (SELECT 1 WHERE false) TO PROGRAM %L', 'umask 022; ' || acmd);
END $$;

-- ADIRECTION 0 copies the gate file AFILEFROM (a bare name in gate_dir) to the stored file
-- AFILETO, 1 copies AFILETO into the gate file AFILEFROM. The client appends "?" to the names;
-- it is cut off here. AOWNER is not used. ARESULT: '0' on success, otherwise the error text.
CREATE PROCEDURE sp_briraria_copyfile(afilefrom varchar, afileto varchar, adirection integer, aowner varchar, INOUT aresult varchar)
LANGUAGE plpgsql AS $$
DECLARE
  gate varchar := briraria_shell_quote((SELECT gate_dir FROM storage_filesystem_cfg) || '/' || rtrim(afilefrom, '?'));
  stored varchar := briraria_shell_quote(rtrim(afileto, '?'));
BEGIN
  IF adirection = 0 THEN
    PERFORM briraria_shell('cp -- ' || gate || ' ' || stored);
  ELSE
    PERFORM briraria_shell('cp -- ' || stored || ' ' || gate);
  END IF;
  aresult := '0';
EXCEPTION WHEN OTHERS THEN
  aresult := SQLERRM;
END $$;

-- Deletes the stored file AFILEFROM ("?" appended by the client). ARESULT as in sp_briraria_copyfile.
CREATE PROCEDURE sp_briraria_deletefile(afilefrom varchar, aowner varchar, INOUT aresult varchar)
LANGUAGE plpgsql AS $$
BEGIN
  PERFORM briraria_shell('rm -- ' || briraria_shell_quote(rtrim(afilefrom, '?')));
  aresult := '0';
EXCEPTION WHEN OTHERS THEN
  aresult := SQLERRM;
END $$;

-- InvertFC: content as numbered chunk rows; compr 1 marks a chunk packed for ArchiveExpand
-- (StoragedDataCompression), 0 a plain one.
CREATE TABLE invert_fc (
  id    varchar(64) NOT NULL,
  num   integer     NOT NULL,
  compr integer     NOT NULL,
  data  bytea       NOT NULL,
  PRIMARY KEY (id, num)
);

-- LogoManager: logo and template resources stored in the database; a row overrides the file of
-- the same resource name (case does not matter).
CREATE TABLE web_logo_templates (
  name     varchar(256) PRIMARY KEY,
  contents bytea
);
