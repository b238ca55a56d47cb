-- The customers that ConsultaClienteAvance, ConsultaClienteLannevo and ConsultaClienteBelvaTro
-- look up, one row per card of each program.
CREATE TABLE IF NOT EXISTS clientes (
    programa varchar(20) NOT NULL,
    tarjeta  varchar(20) NOT NULL,
    nombre   varchar(100) NOT NULL,
    puntos   integer NOT NULL DEFAULT 0,
    PRIMARY KEY (programa, tarjeta)
);
