@echo off
rem Shows the dialog below and reads back what the user set, one name:value line each.
for /f "tokens=1,* delims=:" %%a in ('AgrafV2.exe "%~f0" Example') do set "%%a=%%b"
echo Hello %user%, volume %vol%
goto :eof

::Example
::window "AgrafV2 example" 300 200 320 240
::text "Your name:" 10 12 80 20
::edit user "World" 100 10 200 20
::checkbox news "Send news" true 10 40 200 20
::radio small "Small" true size 10 70 90 20
::radio large "Large" false size 110 70 90 20
::slider vol 5 0 10 1 10 100 290 40
::button ok "OK" 120 160 80 30
::#EndGui
