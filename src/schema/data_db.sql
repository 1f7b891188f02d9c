-- The data database (SYSAFEN_DATA_DB_SCHEMA): the calendar event types that list_event_types reads.
CREATE TABLE IF NOT EXISTS event_typ (
  id INT NOT NULL PRIMARY KEY,
  name VARCHAR(255) NOT NULL,
  importance INT NULL,
  expectation INT NULL
);
