-- Schema of the Insight database (SQLite).
CREATE TABLE ImagingSettings (
    Id INTEGER PRIMARY KEY,
    Name TEXT,
    Value TEXT
);
