SELECT nombre, puntos FROM clientes WHERE programa = 'BelvaTro' AND tarjeta LIKE %CODIGO%
