CREATE TABLE Tele (
  id TEXT,
  devid TEXT,
  s TEXT,
  t DATETIME,
  k INTEGER,
  wav TEXT
);
