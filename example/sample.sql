-- A few rows of each table of stubs/schema.sql. FieldsCode holds one value per line, with CRLF between lines.
INSERT INTO Operators VALUES (1, 'hash-administratora', 1), (2, 'hash-ksiegowej', 0);
INSERT INTO SystemInfos VALUES (7, 'KLUCZ-1234'), (10, '00000001'), (801, 'Błąd w naliczaniu płac');
INSERT INTO ChangeInfos VALUES (1, 'Kontrahenci: zmiana adresu'), (2, 'Pracownicy: nowy pracownik'), (3, 'Towary: zmiana ceny');
INSERT INTO TupleDefs VALUES (1, 'APP9'), (2, 'SLOWNIK');
INSERT INTO Tuples VALUES
    (1, 1, replace('Jan|Kowalski|Polska|85010112345|Kierownik', '|', char(13, 10))),
    (2, 1, replace('Anna|Nowak|Niemcy|90020254321|Księgowa', '|', char(13, 10))),
    (3, 2, replace('Imie|Zostaje', '|', char(13, 10)));
INSERT INTO RuntimeFieldDefs VALUES
    (1, 1, 'Imie', 0, 'Text'), (2, 1, 'Nazwisko', 1, 'Text'), (3, 1, 'Kraj', 2, 'List'),
    (4, 1, 'PESEL', 3, 'Number'), (5, 1, 'Stanowisko', 4, 'Text'), (6, 2, 'Imie', 0, 'Text');
INSERT INTO RuntimeIndexedFields VALUES
    ('Tuples', 1, 1, 'Jan', 'Jan'), ('Tuples', 1, 4, '85010112345', '85010112345'), ('Tuples', 1, 5, 'Kierownik', 'Kierownik'),
    ('Tuples', 2, 1, 'Anna', 'Anna'), ('Tuples', 2, 4, '90020254321', '90020254321'), ('Tuples', 3, 6, 'Imie', 'Imie');
INSERT INTO ObfuscateDefs VALUES
    ('Adres kontrahenta', 'Osobowa', 'Kontrahenci'), ('Hasła operatorów', 'Techniczna', 'Operators'),
    ('Nazwa kontrahenta', 'Techniczna', 'Kontrahenci'), ('PESEL pracownika', 'Osobowa', 'Pracownicy');
