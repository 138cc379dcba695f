-- The host's tables that the plug-in and the host stand-in use, in SQLite's plainest form.
CREATE TABLE IF NOT EXISTS Operators (ID INTEGER PRIMARY KEY, Password TEXT, AllowDataObfuscation INTEGER);
CREATE TABLE IF NOT EXISTS SystemInfos (Ident INTEGER PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS ChangeInfos (ID INTEGER PRIMARY KEY, Info TEXT);
CREATE TABLE IF NOT EXISTS TupleDefs (ID INTEGER PRIMARY KEY, Symbol TEXT);
CREATE TABLE IF NOT EXISTS Tuples (ID INTEGER PRIMARY KEY, Definition INTEGER, FieldsCode TEXT);
CREATE TABLE IF NOT EXISTS RuntimeFieldDefs (ID INTEGER PRIMARY KEY, Definition INTEGER, Name TEXT, Lp INTEGER, FieldType TEXT);
CREATE TABLE IF NOT EXISTS RuntimeIndexedFields (ParentType TEXT, Parent INTEGER, FieldDef INTEGER, DataKey TEXT, Data TEXT);
CREATE TABLE IF NOT EXISTS ObfuscateDefs (Name TEXT, ObfuscateType TEXT, TableName TEXT);
