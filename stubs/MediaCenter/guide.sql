-- Stand-in for Windows Media Center's guide database: the tables and columns that MCEClassLibrary
-- reads, and a small sample guide in UTC, relative to the moment it is loaded.
CREATE TABLE services (identifier INTEGER PRIMARY KEY, id INTEGER, servicename TEXT, virtualchannelnumber INTEGER);
CREATE TABLE programs (identifier INTEGER PRIMARY KEY, title TEXT, description TEXT, episodetitle TEXT);
CREATE TABLE scheduleentries (program INTEGER, service INTEGER, starttime DATETIME, endtime DATETIME);
CREATE TABLE genres (identifier INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE programgenres (identifier INTEGER, genre INTEGER);
CREATE TABLE lineups (identifier INTEGER PRIMARY KEY, name TEXT, displayorder INTEGER);
CREATE TABLE servicelineups (lineup INTEGER, service INTEGER, displayednumber INTEGER, isavailable INTEGER);

INSERT INTO services VALUES (101, 5001, 'Nordic One', 2), (102, 5002, 'Nordic Two', 5), (103, 5003, 'Nordic Film', 9), (104, 5004, 'Nordic Radio', 0);
INSERT INTO lineups VALUES (1, 'Cable', 1);
INSERT INTO servicelineups VALUES (1, 101, 2, 1), (1, 102, 5, 1), (1, 103, 9, 0), (1, 104, 0, 1);
INSERT INTO genres VALUES (1, 'News'), (2, 'Entertainment'), (3, 'Documentary'), (4, 'Talk'), (5, 'Sports'), (6, 'Movie'), (7, 'Music');
INSERT INTO programs VALUES
    (1, 'Evening News', 'The news of the day and the weather.', 'Edition'),
    (2, 'The "Big" Quiz', 'Four teams answer questions.', 'Round one'),
    (3, 'Nature Hour', 'Wildlife of the north.', 'Fjords'),
    (4, 'Morning Talk', 'Guests in the studio.', 'Autumn'),
    (5, 'Football Tonight', 'The league''s matches of the day.', 'Week 12'),
    (6, 'North Star', 'A film about sailors.', ''),
    (7, 'Radio Hits', 'Music on the radio.', '');
INSERT INTO programgenres VALUES (1, 1), (2, 2), (3, 3), (4, 4), (5, 5), (6, 6), (7, 7);

-- Nordic One: an hour each, News, Quiz and Nature in turn; Nordic Two: two hours each, Talk and
-- Football in turn; both from before now to a day ahead, and a program on air now on each channel.
WITH RECURSIVE hours(n) AS (SELECT -1 UNION ALL SELECT n + 1 FROM hours WHERE n < 23),
    base(t) AS (SELECT strftime('%Y-%m-%d %H:%M:00', 'now', '-30 minutes'))
INSERT INTO scheduleentries
    SELECT (n + 1) % 3 + 1, 101, datetime(t, n || ' hours'), datetime(t, (n + 1) || ' hours') FROM hours, base
    UNION ALL
    SELECT (n + 1) / 2 % 2 + 4, 102, datetime(t, n || ' hours'), datetime(t, (n + 2) || ' hours') FROM hours, base WHERE n % 2 != 0
    UNION ALL
    SELECT 6, 103, datetime(t, '-1 hours'), datetime(t, '2 hours') FROM base
    UNION ALL
    SELECT 7, 104, datetime(t, '-1 hours'), datetime(t, '2 hours') FROM base;
