-- The xmlschemarepository catalog: schemas by namespace, in a text column (xmlschema) and in an
-- xml column (xmlschemaxmlcol), and documents by id (xmldoc).
CREATE TABLE xmlschema (namespaces TEXT PRIMARY KEY, xsdschema TEXT);
CREATE TABLE xmlschemaxmlcol (namespaces TEXT PRIMARY KEY, xsdschema XML);
CREATE TABLE xmldoc (id INTEGER PRIMARY KEY, document XML);

INSERT INTO xmlschema VALUES ('bookstore.books.com',
'<xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema" targetNamespace="bookstore.books.com" elementFormDefault="qualified">
  <xs:element name="bookstore">
    <xs:complexType>
      <xs:sequence>
        <xs:element name="book" maxOccurs="unbounded">
          <xs:complexType>
            <xs:sequence>
              <xs:element name="title" type="xs:string" />
              <xs:element name="price" type="xs:decimal" />
            </xs:sequence>
          </xs:complexType>
        </xs:element>
      </xs:sequence>
    </xs:complexType>
  </xs:element>
</xs:schema>');
INSERT INTO xmlschemaxmlcol SELECT namespaces, xsdschema FROM xmlschema;

INSERT INTO xmldoc VALUES (1,
'<bookstore xmlns="bookstore.books.com">
  <book>
    <title>Rows and Roots</title>
    <price>15.25</price>
  </book>
  <book>
    <title>Stored Procedures at Dusk</title>
    <price>19.75</price>
  </book>
</bookstore>');
