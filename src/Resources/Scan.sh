# TV Box Guard scan, run on the box through `shell -T sh`: every package of user 0 with the SHA-256
# of each of its APKs, then the rule paths that exist. IocScanner replaces __IOC_PATHS__.
list=$(pm list packages -f --user 0 </dev/null) || { echo "ERR	Список пакетов недоступен"; exit 1; }
echo "TOTAL	$(echo "$list" | grep -c '^package:')"
echo "$list" | while IFS= read -r line; do
  case $line in package:*=*) ;; *) continue ;; esac
  line=${line#package:}
  pkg=${line##*=}
  echo "PKG	$pkg	${line%=*}"
  apks=$(pm path --user 0 "$pkg" </dev/null) || { echo "ERR	Пути APK недоступны	$pkg"; continue; }
  for apk in $apks; do
    apk=${apk#package:}
    if hash=$(sha256sum "$apk" </dev/null); then echo "HASH	$pkg	${hash%% *}	$apk"; else echo "ERR	Хеш не рассчитан	$pkg	$apk"; fi
  done
done
echo "STAGE	FILES"
for path in __IOC_PATHS__; do
  if [ -e "$path" ]; then echo "FILE	$path"; continue; fi
  dir=${path%/*}
  while [ -n "$dir" ] && [ ! -d "$dir" ]; do dir=${dir%/*}; done
  [ -x "${dir:-/}" ] || echo "ERR	Путь не проверен	$path"
done
echo DONE
