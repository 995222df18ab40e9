-- Esquema de la base de datos CynoVo PKI: las tablas y columnas que leen y escriben appServicesPKI,
-- SignerDocuments e IndiSetClass. T-SQL para SQL Server (también lo carga el sustituto de stubs/SqlServer).
-- La cola de correos (cynovo_HeadSendingMails, cynovo_ItemSendingMails) va en la base de correos (acpConnStrMail).

-- Auditoría de certificados y firmas: cmInsertElement_app.Insert_Element llena las 9 columnas en este orden
CREATE TABLE cynovo_TrustAudit (
    taCompany numeric(18, 0),
    taDate datetime,
    taAppCode varchar(10),
    taStatus char(1),
    taUserName varchar(50),
    taSubject varchar(50),
    taMaxDate datetime,
    taExtendedKeyUsage varchar(50),
    taDocument varchar(50)
);

-- Bitácora de actividad (cmActivityLog.Insert_ActivityLog)
CREATE TABLE cynovo_ActivityLog (
    logCompany numeric(18, 0),
    logOffice varchar(10),
    logDate datetime,
    logUser varchar(50),
    logFunctionCode varchar(50),
    logDocumentName varchar(255),
    logRemarks varchar(255)
);

-- Parámetros por empresa (2002/1: URL de la TSA; 700: Grupo de Confianza; 801/11-14: textos del aviso por correo)
CREATE TABLE secParam (
    idEmpresa numeric(18, 0),
    idParam int,
    idOrden int,
    Nombre varchar(100),
    Numerico numeric(18, 2),
    Texto nvarchar(4000),
    Fecha datetime,
    Logico bit,
    PRIMARY KEY (idEmpresa, idParam, idOrden)
);

CREATE TABLE secEmpresa (
    idEmpresa numeric(18, 0) NOT NULL PRIMARY KEY,
    Nombre varchar(100)
);

CREATE TABLE secAreas (
    arCodArea int NOT NULL PRIMARY KEY,
    arNombre varchar(100)
);

-- Usuarios (idUser: CUIL o DNI según TipoDocumento; TipoUsuario W: usuario web)
CREATE TABLE secUsuarios (
    idUser varchar(20) NOT NULL PRIMARY KEY,
    Apellido varchar(100),
    Nombre varchar(100),
    idEmpresa numeric(18, 0),
    idArea int,
    TipoUsuario char(1),
    TipoDocumento varchar(4),
    Password varchar(200),
    DiasCambioPass int
);

CREATE TABLE secUsrMail (
    idUser varchar(20) NOT NULL PRIMARY KEY,
    Correo varchar(100)
);

-- Cola de correos (base de correos)
CREATE TABLE cynovo_HeadSendingMails (
    hsmProcessCode varchar(20),
    hsmCompany numeric(18, 0),
    hsmSubject nvarchar(200),
    hsmFromName nvarchar(100),
    hsmSubTitle nvarchar(200),
    hsmMessage nvarchar(4000),
    hsmURLlogo varchar(255),
    hsmStatus char(1)
);

CREATE TABLE cynovo_ItemSendingMails (
    ismProcessCode varchar(20),
    ismName nvarchar(200),
    ismMail varchar(100)
);

-- Filas iniciales para la empresa del programa (acpCompanyCode = 1): la empresa de Page_CreateUserToWeb, el área de
-- los usuarios web (9999) y los textos del aviso por correo de Page_SendMailAgain (14: XXXXXXXX es la clave nueva)
INSERT INTO secEmpresa (idEmpresa, Nombre) VALUES (1, 'CynoVo');

INSERT INTO secAreas (arCodArea, arNombre) VALUES (9999, 'Usuarios web');

INSERT INTO secParam (idEmpresa, idParam, idOrden, Nombre, Texto) VALUES
    (1, 801, 11, 'Aviso: asunto', 'CynoVo PKI: documentos para firmar'),
    (1, 801, 12, 'Aviso: remitente', 'CynoVo PKI'),
    (1, 801, 13, 'Aviso: subtítulo', 'Aviso para firma de documentos'),
    (1, 801, 14, 'Aviso: mensaje', 'Tiene documentos para firmar. Su clave de ingreso es XXXXXXXX');
